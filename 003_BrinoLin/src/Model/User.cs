using BrinoLin.Selections;
using System;
using System.Collections.Generic;

namespace BrinoLin.Model
{
    public class User : Entity
    {
        public string Info
        {
            get { return ToString(); }
        }

        /// <summary>
        /// Alter des Benutzers.
        /// </summary>
        public int AgeInYears
        {
            get
            {
                // Without a date of birth the age is 0. MaxPulseCalculated treats that as
                // "unknown".
                if (!DateOfBirth.HasValue)
                {
                    return 0;
                }

                // The year difference is reduced by one if this year's birthday has not yet been
                // reached. Example: born on 15 June 1990, on 14 June 2025 the result is 34. The
                // current local time is read on every access.
                int age = DateTime.Now.Year - DateOfBirth.Value.Year;

                if (DateTime.Now.Month < DateOfBirth.Value.Month)
                {
                    age--;
                }
                else if (DateTime.Now.Month == DateOfBirth.Value.Month)
                {
                    if (DateTime.Now.Day < DateOfBirth.Value.Day)
                    {
                        age--;
                    }
                }

                return age;
            }
        }

        /// <summary>
        /// Kalkulierten Maximalpuls basierend auf Alter, Gewicht und Geschlecht.
        /// </summary>
        public int? MaxPulseCalculated
        {
            get
            {
                // An age of 0 or below, or a missing weight, returns null, because the formula
                // needs both values.
                if (AgeInYears <= 0 || Weight == null)
                {
                    return null;
                }

                if (Sex == Sex.Male)
                {
                    // The formula is 214 − 0.5·age − 0.11·weight. Example: 40 years and 80 kg
                    // gives 214 − 20 − 8.8 = 185.2, rounded to 185. Female uses 210 and Diverse
                    // uses 212 as the base. Convert.ToInt32 rounds a .5 to the nearest even
                    // number.
                    return Convert.ToInt32(214.0 - (0.5 * AgeInYears + 0.11 * (double)Weight.Value));
                }
                else if (Sex == Sex.Female)
                {
                    return Convert.ToInt32(210.0 - (0.5 * AgeInYears + 0.11 * (double)Weight.Value));
                }
                else if (Sex == Sex.Diverse)
                {
                    return Convert.ToInt32(212.0 - (0.5 * AgeInYears + 0.11 * (double)Weight.Value));
                }

                // Any other Sex value has no formula and returns null.
                return null;
            }
        }

        /// <summary>
        /// Pulszone 1 unten (entspricht 50 % vom Maxpuls).
        /// </summary>
        public int? PulsErholungUnten => MaxPulse > 0 ? Convert.ToInt32(MaxPulse.Value * 0.5) : null;

        /// <summary>
        /// Pulszone 1 oben (entspricht 60 % vom Maxpuls).
        /// </summary>
        public int? PulsErholungOben => PulsLeichtUnten;

        /// <summary>
        /// Pulszone 2 unten (entspricht 60 % vom Maxpuls).
        /// </summary>
        public int? PulsLeichtUnten => MaxPulse > 0 ? Convert.ToInt32(MaxPulse.Value * 0.6) : null;

        /// <summary>
        /// Pulszone 2 oben (entspricht 70 % vom Maxpuls).
        /// </summary>
        public int? PulsLeichtOben => MaxPulse > 0 ? Convert.ToInt32(MaxPulse.Value * 0.7) : null;

        /// <summary>
        /// Pulszone 3 unten (entspricht 70 % vom Maxpuls).
        /// </summary>
        public int? PulsMittelUnten => PulsLeichtOben;

        /// <summary>
        /// Pulszone 3 oben (entspricht 80 % vom Maxpuls).
        /// </summary>
        public int? PulsMittelOben => MaxPulse > 0 ? Convert.ToInt32(MaxPulse.Value * 0.8) : null;

        /// <summary>
        /// Pulszone 4 unten (entspricht 80 % vom Maxpuls).
        /// </summary>
        public int? PulsHartUnten => PulsMittelOben;

        /// <summary>
        /// Pulszone 4 oben (entspricht 90 % vom Maxpuls).
        /// </summary>
        public int? PulsHartOben => MaxPulse > 0 ? Convert.ToInt32(MaxPulse.Value * 0.9) : null;

        /// <summary>
        /// Pulszone 5 unten (entspricht PulsHartOben).
        /// </summary>
        public int? PulsMaximumUnten => PulsHartOben;

        /// <summary>
        /// Pulszone 5 oben (entspricht Maxpuls).
        /// </summary>
        public int? PulsMaximumOben => MaxPulse;

        /// <summary>
        /// Gibt anhand eines Pulses zurück, in welcher Pulszone man liegt.
        /// </summary>
        /// <param name="pulse">Pulswert.</param>
        /// <returns>Pulszone oder null.</returns>
        public int? PulseZoneIndex(int pulse) => MaxPulse > 0 ? PulseZoneIndex(pulse, MaxPulse.Value) : null;

        /// <summary>
        /// Gibt anhand eines Pulses und des Maxpulses zurück, in welcher Pulszone man liegt.
        /// </summary>
        /// <param name="pulse">Pulswert.</param>
        /// <param name="maxPulse">Maxpulse.</param>
        /// <returns>Pulszone oder null.</returns>
        public static int? PulseZoneIndex(int pulse, int maxPulse)
        {
            if (maxPulse <= 0)
            {
                return null;
            }

            // These limits use the same rounding as the Puls* properties, so a pulse exactly on a
            // limit falls into the higher zone. Example: with a max pulse of 190, the limits are
            // 114, 133, 152 and 171, and a pulse of 133 is zone 3.
            int pz1 = Convert.ToInt32(maxPulse * 0.6);
            int pz2 = Convert.ToInt32(maxPulse * 0.7);
            int pz3 = Convert.ToInt32(maxPulse * 0.8);
            int pz4 = Convert.ToInt32(maxPulse * 0.9);

            if (pulse < pz1)
            {
                // The 50 % lower limit of zone 1 is not checked, so every pulse below 60 % counts
                // as zone 1.
                return 1;
            }
            else if (pulse < pz2)
            {
                return 2;
            }
            else if (pulse < pz3)
            {
                return 3;
            }
            else if (pulse < pz4)
            {
                return 4;
            }

            // Pulses at 90 % and above, including values over the max pulse, are zone 5.
            return 5;
        }

        /// <summary>
        /// Liefert eine textuelle Darstellung des Benutzers.
        /// </summary>
        /// <returns>Benutzername.</returns>
        public override string ToString()
        {
            // The result is the UserID followed by "(LastName, FirstName)" when at least one name
            // is set. Empty names are left out together with the comma.
            string info = UserID;
            string show = "";

            if (!string.IsNullOrEmpty(LastName))
            {
                show = LastName;
            }

            if (!string.IsNullOrEmpty(FirstName))
            {
                if (!string.IsNullOrEmpty(show))
                {
                    show += ", ";
                }
                show += FirstName;
            }

            if (!string.IsNullOrEmpty(show))
            {
                info += $" ({show})";
            }

            return info;
        }

        // Login-Daten

        /// <summary>
        /// ID des Users.
        /// </summary>
        public string UserID { get; set; } = null!;

        /// <summary>
        /// Nachname.
        /// </summary>
        public string LastName { get; set; } = null!;

        /// <summary>
        /// Vorname.
        /// </summary>
        public string FirstName { get; set; } = null!;

        /// <summary>
        /// Authorisierung.
        /// </summary>
        public string Authorization { get; set; } = null!;

        /// <summary>
        /// Salt für die Authentifizierung.
        /// </summary>
        public int? Salt { get; private set; }

        // Sonstige Daten

        /// <summary>
        /// Geburtsdatum.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }

        /// <summary>
        /// Gewicht.
        /// </summary>
        public decimal? Weight { get; set; }

        /// <summary>
        /// Geschlecht.
        /// </summary>
        public Sex Sex { get; set; }

        /// <summary>
        /// Maximal möglicher Puls (manuell angegeben).
        /// </summary>
        public int? MaxPulse { get; set; }

        /// <summary>
        /// Normaler Ruhepuls.
        /// </summary>
        public int? RestingPulse { get; set; }

        /// <summary>
        /// Startleistung, wenn beim Raten-Training schneller als 45 Sekunden losgefahren wird.
        /// </summary>
        public int? StartingPower { get; set; }

        /// <summary>
        /// Funktionsschwelle oder "functional threshold power"
        /// </summary>
        public int? Ftp { get; set; }

        /// <summary>
        /// Alle Trainings des Benutzers.
        /// </summary>
        public virtual ICollection<Training> Trainings { get; set; }

        /// <summary>
        /// Programmoptionen.
        /// </summary>
        public virtual ICollection<Preferences> Preferences { get; set; }

        /// <summary>
        /// Verbundene Geräte.
        /// </summary>
        public virtual ICollection<Device> Devices { get; set; }
    }
}
