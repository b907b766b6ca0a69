using BrinoLin.Selections;
using FitSDK;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BrinoLin.Model
{
    public class Training : Entity
    {
        /// <summary>
        /// Mindestrestdistanz für gültiges Raten-Weiterstrampeln.
        /// </summary>
        public static readonly decimal MinRemainingMetersToContinueOnProfile = 100.0M;

        /// <summary>
        /// Dauer des Trainigs (aus <see cref="Duration" />) angegeben als TimeSpan.
        /// </summary>
        public TimeSpan DurationAsTimeSpan => TimeSpan.FromSeconds(Duration);

        /// <summary>
        /// Monat (als DateTime) ermittelt aus Start.
        /// </summary>
        public DateTime StartMonth => new DateTime(Start.Year, Start.Month, 1);
        /// <summary>
        /// Durchschnittsspeed in km/h (errechnet aus AverageSpeed).
        /// </summary>
        public virtual decimal AverageSpeedKmH
        {
            // AverageSpeed is in m/s; multiplying by 3.6 converts it to km/h. Example: 10 m/s
            // gives 36 km/h.
            get { return AverageSpeed * 3.6M; }
        }

        /// <summary>
        /// Erholungspulsnote erhalten aus dem 1. und letzten RecoveryPulse.
        /// </summary>
        public virtual double? FitnessNote
        {
            get
            {
                // A single measurement is not enough for a grade, so the result is null.
                if (RecoveryPulses != null && RecoveryPulses.Count > 1)
                {
                    // The grade uses the first and last elements in the collection's own order,
                    // without sorting by time.
                    return RecoveryPulse.FitnessNote(RecoveryPulses.First().Pulse, RecoveryPulses.Last().Pulse);
                }

                return null;
            }
        }

        /// <summary>
        /// Start des Trainings.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// Ende des Trainings.
        /// </summary>
        public DateTime? End { get; set; }

        /// <summary>
        /// Beschreibung des Trainings.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Dauer des Trainings in Sekunden.
        /// </summary>
        public int Duration { get; set; }

        // Fremdschlüssel von Users.
        public int User_id { get; set; }

        /// <summary>
        /// Benutzer zu diesem Training.
        /// </summary>
        [ForeignKey("User_id")]
        public virtual User User { get; set; }

        /// <summary>
        /// Durchschnittspuls des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal AveragePulse { get; set; }

        /// <summary>
        /// Durchschnittsfrequenz des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal AverageFrequency { get; set; }

        /// <summary>
        /// Durchschnittsleistung des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal AveragePower { get; set; }

        /// <summary>
        /// Anzahl der Kalorien des Trainings.
        /// </summary>
        public int Calories { get; set; }

        /// <summary>
        /// Gefahrene Entfernung in Metern, beim digitalen Fahrrad in Abhängigkeit der aktuellen Beschleunigung errechnet.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal DistanceDriven { get; set; }

        /// <summary>
        /// Startposition in Metern bezogen auf Profilanfang.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? StartOffsetMeters { get; set; }

        /// <summary>
        /// Gefahrene Entfernung in Kilometern.
        /// </summary>
        public decimal DistanceDrivenKm => DistanceDriven / 1000M;

        /// <summary>
        /// Position am Ende bezogen auf Profilanfang.
        /// </summary>
        public decimal EndPositionMeters => (StartOffsetMeters ?? 0m) + DistanceDriven;

        /// <summary>
        /// Wahr wenn ein topografisches Profil mindestens <see cref="MinRemainingMetersToContinueOnProfile" /> noch vor sich hat.
        /// </summary>
        public bool CanContinueOnProfile
        {
            get
            {
                var p = Profile;

                // The remaining distance is the profile length minus StartOffsetMeters plus
                // DistanceDriven. Example: a length of 5000 and an end at 4950 gives 50, which is
                // below 100, so the result is false.
                return p != null
                    && p.ProfileType == BrinoLin.Selections.ProfileType.Topographic
                    && p.Length - EndPositionMeters >= MinRemainingMetersToContinueOnProfile;
            }
        }

        /// <summary>
        /// Durchschnittsgeschwindigkeit des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal AverageSpeed { get; set; }

        /// <summary>
        /// Maximaler Puls während des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal MaxPulse { get; set; }

        /// <summary>
        /// Maximale Frequenz während des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal MaxFrequency { get; set; }

        /// <summary>
        /// Maximale Leistung während des Trainings.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal MaxPower { get; set; }

        /// <summary>
        /// Maximal vom Benutzer bei Trainingserstellung als möglich angesehener Puls.
        /// </summary>
        public int? MaxPulseAtRecording { get; set; }

        /// <summary>
        /// Vom Benutzer bei Trainingserstellung als Ruhepuls angesehener Puls.
        /// </summary>
        public int? RestingPulseAtRecording { get; set; }

        /// <summary>
        /// Funktionsschwelle (FTP) des Benutzers bei Trainingserstellung.
        /// </summary>
        public int? FtpAtRecording { get; set; }

        /// <summary>Berechneter Counter der gesamt gefahrenen Höhenmeter (beim digitalen Fahrrad).</summary>
        [Column(TypeName = "NUMERIC")]
        public Decimal? HeightDrivenTotal { get; set; }

        /// <summary>Berechneter Counter der gesamt gefahrenen Aufsteigenden Höhenmeter (beim digitalen Fahrrad).</summary>
        [Column(TypeName = "NUMERIC")]
        public Decimal? HeightDrivenAscending { get; set; }

        /// <summary>Berechneter Counter der gesamt gefahrenen Absteigenden Höhenmeter (beim digitalen Fahrrad).</summary>
        [Column(TypeName = "NUMERIC")]
        public Decimal? HeightDrivenDescending { get; set; }

        /// <summary>
        /// Das während des Trainings simulierte/greifbare Profil.
        /// </summary>
        public string ProfileType { get; set; }

        /// <summary>
        /// Genutztes Gerät.
        /// </summary>
        public ErgometerType ErgometerType { get; set; }

        /// <summary>
        /// Effizenzfaktor wie zum Zeitpunkt des Trainings gegeben
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal EfficiencyFactor { get; set; }

        /// <summary>
        /// Einschätzung der Trainingsbelastung nach Trainingsende.
        /// </summary>
        [Column(TypeName = "NUMERIC")]
        public decimal? TrainingLoad { get; set; }

        /// <summary>
        /// Ausgewählter Trainingsfokus.
        /// </summary>
        public TrainingFocus? TrainingFocus { get; set; }


        /// <summary>Notiz.</summary>
        public string Notiz { get; set; }

        /// <summary>ID der Strava-Aktivität, falls dieses Training hochgeladen wurde.</summary>
        public long? StravaActivityId { get; set; }

        /// <summary>Zeitpunkt des Strava-Uploads, falls dieses Training hochgeladen wurde.</summary>
        public DateTime? StravaUploadedAt { get; set; }

        /// <summary>Ist dieses Training auf Strava hochgeladen?</summary>
        public bool IsUploadedToStrava => StravaActivityId.HasValue;

        /// <summary>Notiz auf nur eine Zeile normiert.</summary>
        public string? NotizSingleLine => Notiz?.ReplaceLineEndings(" ");

        // Fremdschlüssel des Profil des Trainings.
        public int? Profile_id { get; set; }

        /// <summary>
        /// Simuliertes/greifbares Profil dieses Trainings.
        /// </summary>
        [ForeignKey("Profile_id")]
        public virtual Profile Profile { get; set; }

        /// <summary>
        /// Alle Datenpunkte des Trainings.
        /// </summary>
        public virtual ICollection<TrainingPoint> TrainingPoints { get; set; }

        /// <summary>
        /// Alle Erholungspulsmessungen (auch im Zusammenhang mit AvgHR).
        /// </summary>
        public virtual ICollection<RecoveryPulse> RecoveryPulses { get; set; }

        /// <summary>
        /// Durchschnittsleistung für eine bestimmte Minute des Training.
        /// </summary>
        /// <param name="minuteFrom">Minute ab der berücksichtigt werden soll.</param>
        /// <param name="minuteTo">Minute bis zu der berücksichtigt werden soll.</param>
        public decimal GetAveragePower(int minuteFrom, int minuteTo)
        {
            decimal result = 0M;

            // At least two points are needed to form an interval. Otherwise the result is 0.
            if (TrainingPoints != null && TrainingPoints.Count > 1)
            {
                var tp = TrainingPoints.OrderBy(x => x.Time).ToList();
                decimal timeTotal = 0m;

                for (int i = 1; i < tp.Count; i++)
                {
                    // A point belongs to the minute in which its interval ends, truncated.
                    // Example: Time 119.5 gives minute 1. Both minuteFrom and minuteTo are
                    // inclusive.
                    int minute = (int)(tp[i].Time / 60m);

                    if (minute >= minuteFrom && minute <= minuteTo)
                    {
                        timeTotal += tp[i].Time - tp[i - 1].Time;
                        // This is a time-weighted mean over the selected intervals. The first
                        // point never contributes, for the same reason as in
                        // RecalculateRedundantValues.
                        result += (decimal)tp[i].ActualPower * (tp[i].Time - tp[i - 1].Time);
                    }
                }

                // If no interval falls into the range, or the intervals have zero length, the
                // result stays 0 instead of dividing by zero.
                if (timeTotal > 0)
                {
                    result /= timeTotal;
                }
            }

            return result;
        }

        /// <summary>
        /// Erstellt redundante Daten neu.
        /// </summary>
        /// <param name="isTopographic">Ist ein topografisches Profil im Training involviert.</param>
        public void RecalculateRedundantValues(bool isTopographic)
        {
            // The points are sorted by Time because the collection order is not guaranteed. Every
            // interval calculation below assumes ascending time.
            var tPoints = TrainingPoints?.OrderBy(p => p.Time).ToList() ?? [];

            // keine Datenpunkte => keine Berechnung möglich
            if (tPoints.Count == 0)
            {
                // With no points, every stored value stays unchanged, including the heights.
                return;
            }

            decimal pulseWeight = 0, frequencyWeight = 0, powerWeight = 0, timeTotal = 0;
            decimal maxPulse = 0, maxFrequency = 0, maxPower = 0;

            // Each interval is weighted by its own length and takes the values of its end point.
            // The first point only sets the start time, so its pulse, cadence and power never
            // enter the averages or the maxima.
            for (int i = 1; i < tPoints.Count; i++)
            {
                decimal time = tPoints[i].Time - tPoints[i - 1].Time;

                pulseWeight += time * tPoints[i].ActualPulse;
                frequencyWeight += time * tPoints[i].Cadence;
                powerWeight += time * tPoints[i].ActualPower;

                timeTotal += time;
                maxPulse = Math.Max(maxPulse, tPoints[i].ActualPulse);
                maxFrequency = Math.Max(maxFrequency, tPoints[i].Cadence);
                maxPower = Math.Max(maxPower, tPoints[i].ActualPower);
            }

            // Duration is the time stamp of the last point, not timeTotal. If the first point is
            // not at 0 s, the duration still counts from the training start.
            Duration = (int)tPoints[tPoints.Count - 1].Time;

            // Averages and Calories are only overwritten when time has passed. With a single point
            // or identical time stamps they keep their previous values, while the maxima below are
            // still reset.
            if (timeTotal > 0)
            {
                AveragePulse = Math.Round(pulseWeight / timeTotal, 2);
                AverageFrequency = Math.Round(frequencyWeight / timeTotal, 2);
                AveragePower = Math.Round(powerWeight / timeTotal, 2);
                // AverageSpeed is not derived from the points. Only its stored value is rounded to
                // three decimals.
                AverageSpeed = Math.Round(AverageSpeed, 3);

                // The energy is powerWeight in joules divided by the efficiency. Example: 100 W
                // for 3600 s with an EfficiencyFactor of 24 gives 360000 / 0.24 = 1500000 J, then
                // / 1000 / 4.184 ≈ 359 kcal. An EfficiencyFactor of 0 throws a
                // DivideByZeroException here, but only when timeTotal is positive.
                Calories = (int)Math.Round((powerWeight / (EfficiencyFactor / 100M)) / 1000M / 4.184M);
            }

            MaxPulse = maxPulse;
            MaxFrequency = maxFrequency;
            MaxPower = maxPower;

            // The distance is the difference between the last and the first point, so a training
            // that starts mid-route counts from its first point. A missing Distance counts as 0.
            DistanceDriven = (tPoints[tPoints.Count - 1].Distance ?? 0) - (tPoints[0].Distance ?? 0);

            // Without a topographic profile the height counters are set to null rather than 0, so
            // that "not applicable" stays distinguishable from "flat".
            if (isTopographic)
            {
                decimal totalHeight = 0M;
                decimal totalHeightAsc = 0M;
                decimal totalHeightDesc = 0M;
                for (int i = 1; i < tPoints.Count; i++)
                {
                    // A height change of exactly 0 falls into the else branch and adds 0 to the
                    // descent. HeightDrivenTotal equals the last elevation minus the first.
                    decimal height = tPoints[i].Elevation - tPoints[i - 1].Elevation;
                    totalHeight += height;
                    if (height > 0)
                    {
                        totalHeightAsc += height;
                    }
                    else
                    {
                        totalHeightDesc += -height;
                    }
                }

                HeightDrivenTotal = totalHeight;
                HeightDrivenAscending = totalHeightAsc;
                HeightDrivenDescending = totalHeightDesc;
            }
            else
            {
                HeightDrivenTotal = null;
                HeightDrivenAscending = null;
                HeightDrivenDescending = null;
            }
        }

        /// <summary>
        /// Gibt ein Trainingsobjekt zurück, das Entity Framework zur Modellerkennung designtime verwendet.
        /// </summary>
        public static Training GetDesignTimeTraining()
        {
            // Two points share Time 20, so the interval between them has length 0 and does not
            // count toward any average.
            var training = new Training()
            {
                TrainingPoints = new List<TrainingPoint>()
                {
                    new TrainingPoint()
                    {
                        Time = 0,
                        ActualPower = 100,
                        ActualPulse = 120,
                        Cadence = 80
                    },
                    new TrainingPoint()
                    {
                        Time = 20,
                        ActualPower = 100,
                        ActualPulse = 140,
                        Cadence = 85
                    },
                    new TrainingPoint()
                    {
                        Time = 20,
                        ActualPower = 120,
                        ActualPulse = 140,
                        Cadence = 85
                    },
                    new TrainingPoint()
                    {
                        Time = 40,
                        ActualPower = 120,
                        ActualPulse = 150,
                        Cadence = 82
                    }
                }
            };

            return training;
        }
    }
}
