/*
 * Converts values that are stored in metric units (meters, meters per second and kilograms) into
 * the units chosen in the settings, and back again. It also turns them into display text and reads
 * weight input back into kilograms. The constructor fixes one distance, one elevation and one
 * weight unit. Every format method converts first and then adds the matching symbol. Update builds
 * a new shared Current instance from Prefs and then raises CurrentChanged so that listeners can
 * read the new units.
 */
using BrinoLin.Model.Services;

namespace BrinoLin.Core.Services;

/// <summary>
/// Schlanke Umrechnung metrisch↔imperial für Distanz und Tempo.
/// Intern bleibt alles metrisch (m, m/s); nur Anzeige und Eingabe
/// nutzen die gewählte Einheit.
/// </summary>
public sealed class UnitConverter
{
    /// <summary>Eine Meile in Meter.</summary>
    private const double MetersPerMile = 1609.344;
    /// <summary>
    /// These are exact conversion factors, and a stone is 14 pounds. Every weight conversion goes
    /// through pounds.
    /// </summary>
    private const double MetersPerFoot = 0.3048;
    private const double KilogramsPerPound = 0.45359237;
    private const double PoundsPerStone = 14d;

    /// <summary>
    /// Each of the four units taken from Prefs that is left at System will follow prefs.UnitSystem
    /// in the constructor.
    /// </summary>
    public static UnitConverter From(Prefs prefs) =>
        new(prefs.UnitSystem, prefs.DistanceUnit, prefs.ElevationUnit, prefs.WeightUnit);

    /// <summary>Wird ausgelöst, wenn die globale Instanz aktualisiert wurde.</summary>
    public static event EventHandler CurrentChanged;

    /// <summary>Aktualisiert die globale Instanz nach dem Speichern der Einstellungen.</summary>
    public static void Update(Prefs prefs)
    {
        // Current is replaced before the event fires, so handlers that read Current see the new
        // units. The sender is null because the event is static.
        Current = From(prefs);
        CurrentChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Current starts as this instance and stays on it until Update is called for the first time.
    /// </summary>
    public static UnitConverter Metric { get; } = new(UnitSystem.Metric);

    /// <summary>Globale Instanz; Statistikberechnung und UI lesen sie synchron.</summary>
    public static UnitConverter Current { get; private set; } = Metric;

    /// <summary>
    /// Ein gesetzter Einzelwert gewinnt, sonst folgt die Einheit dem gewählten
    /// System.
    /// </summary>
    public UnitConverter(UnitSystem system,
        DistanceUnit distance = DistanceUnit.System,
        ElevationUnit elevation = ElevationUnit.System,
        WeightUnit weight = WeightUnit.System)
    {
        // Only ImperialUs counts as imperial, so every other system resolves to kilometers, meters
        // and kilograms. For example, ImperialUs with distance set to Kilometers gives Kilometers,
        // Foot and Pounds.
        bool imperial = system == UnitSystem.ImperialUs;
        Distance = distance != DistanceUnit.System ? distance : imperial ? DistanceUnit.Mile : DistanceUnit.Kilometers;
        Elevation = elevation != ElevationUnit.System ? elevation : imperial ? ElevationUnit.Foot : ElevationUnit.Meter;
        Weight = weight != WeightUnit.System ? weight : imperial ? WeightUnit.Pounds : WeightUnit.Kilograms;
    }

    public DistanceUnit Distance { get; }

    public ElevationUnit Elevation { get; }

    public WeightUnit Weight { get; }

    /// <summary>
    /// Any distance unit other than Mile is shown, and converted, as kilometers.
    /// </summary>
    public string DistanceSymbol => Distance != DistanceUnit.Mile ? "km" : "mi";

    /// <summary>
    /// Speed follows the distance unit. 1 m/s is 3.6 km/h, or 3600 / 1609.344 ≈ 2.237 mph.
    /// </summary>
    public string SpeedSymbol => Distance != DistanceUnit.Mile ? "km/h" : "mph";

    /// <summary>Meter → gewählte Einheit.</summary>
    public double DistanceFromMeters(double meters) =>
        Distance != DistanceUnit.Mile ? meters / 1000 : meters / MetersPerMile;

    /// <summary>Eingabewert → Meter.</summary>
    public double DistanceToMeters(double value) =>
        Distance != DistanceUnit.Mile ? value * 1000 : value * MetersPerMile;

    /// <summary>Meter pro Sekunde → gewählte Tempoeinheit.</summary>
    public double SpeedFromMetersPerSecond(double metersPerSecond) =>
        Distance != DistanceUnit.Mile ? metersPerSecond * 3.6 : metersPerSecond * 3600 / MetersPerMile;

    /// <summary>Tempo → Meter pro Sekunde.</summary>
    public double SpeedToMetersPerSecond(double value) =>
        Distance != DistanceUnit.Mile ? value / 3.6 : value * MetersPerMile / 3600;

    /// <summary>km/h → gewählte Tempoeinheit.</summary>
    public double SpeedFromKilometersPerHour(double kilometersPerHour) =>
        SpeedFromMetersPerSecond(kilometersPerHour / 3.6);

    /// <summary>Gewählte Tempoeinheit → km/h.</summary>
    public double SpeedToKilometersPerHour(double value) =>
        SpeedToMetersPerSecond(value) * 3.6;

    /// <summary>Distanz als Anzeigetext, z. B. "5,22 km" oder "3,24 mi".</summary>
    public string FormatDistance(double meters, int decimals = 2,
        System.Globalization.CultureInfo? culture = null) =>
        Format(DistanceFromMeters(meters), decimals, culture) + " " + DistanceSymbol;

    /// <summary>Tempo als Anzeigetext, z. B. "26,4 km/h" oder "16,4 mph".</summary>
    public string FormatSpeed(double metersPerSecond, int decimals = 1,
        System.Globalization.CultureInfo? culture = null) =>
        Format(SpeedFromMetersPerSecond(metersPerSecond), decimals, culture) + " " + SpeedSymbol;

    /// <summary>
    /// Any elevation unit other than Foot is treated as meters, so no conversion happens.
    /// </summary>
    public string ElevationSymbol => Elevation != ElevationUnit.Foot ? "m" : "ft";

    /// <summary>Meter → gewählte Einheit.</summary>
    public double ElevationFromMeters(double meters) =>
        Elevation != ElevationUnit.Foot ? meters : meters / MetersPerFoot;

    /// <summary>Eingabewert → Meter.</summary>
    public double ElevationToMeters(double value) =>
        Elevation != ElevationUnit.Foot ? value : value * MetersPerFoot;

    /// <summary>Höhe als Anzeigetext, z. B. "1482 m" oder "4862 ft".</summary>
    public string FormatElevation(double meters, int decimals = 0,
        System.Globalization.CultureInfo? culture = null) =>
        Format(ElevationFromMeters(meters), decimals, culture) + " " + ElevationSymbol;

    /// <summary>Symbol der gewählten Gewichtseinheit.</summary>
    public string WeightSymbol => Weight switch
    {
        WeightUnit.Pounds => "lb",
        WeightUnit.Stones => "st",
        _ => "kg"
    };

    /// <summary>
    /// For example, 70 kg gives 70 / 0.45359237 ≈ 154.32 lb, or 154.32 / 14 ≈ 11.02 st.
    /// </summary>
    public double WeightFromKilograms(double kilograms) =>
        Weight switch
        {
            WeightUnit.Pounds => kilograms / KilogramsPerPound,
            WeightUnit.Stones => kilograms / KilogramsPerPound / PoundsPerStone,
            _ => kilograms
        };

    /// <summary>Eingabewert in der gewählten Einheit → Kilogramm.</summary>
    public double WeightToKilograms(double value) =>
        Weight switch
        {
            WeightUnit.Pounds => value * KilogramsPerPound,
            WeightUnit.Stones => value * PoundsPerStone * KilogramsPerPound,
            _ => value
        };

    /// <summary>Zerlegt Kilogramm in ganze Stone und auf eine Nachkommastelle gerundete Pfund.</summary>
    public static (int Stones, double Pounds) SplitStones(double kilograms)
    {
        // The total is rounded before it is split. A raw total of 167.97 lb rounds to 168.0, which
        // gives 12 st 0 lb instead of 11 st 14 lb.
        double totalPounds = Math.Round(kilograms / KilogramsPerPound, 1);
        int stones = (int)Math.Floor(totalPounds / PoundsPerStone);
        // The subtraction is rounded again to remove float noise. For 70 kg this gives 154.3 lb,
        // then 11 stones, then 0.3 lb.
        return (stones, Math.Round(totalPounds - stones * PoundsPerStone, 1));
    }

    /// <summary>
    /// This is the inverse of SplitStones. Pounds are simply added, so values of 14 or more are
    /// accepted. For example, 11 st 0.3 lb is 154.3 lb, or about 69.99 kg.
    /// </summary>
    public static double StonesToKilograms(double stones, double pounds) =>
        (stones * PoundsPerStone + pounds) * KilogramsPerPound;

    public string FormatWeight(double kilograms, System.Globalization.CultureInfo? culture = null)
    {
        // Stones are written as a whole number, with the remaining pounds shown to at most one
        // decimal.
        if (Weight == WeightUnit.Stones)
        {
            var (stones, pounds) = SplitStones(kilograms);
            return stones.ToString(culture ?? Core.Model.ProfileAreaSeries.CurrentCulture())
                + " st " + Format(pounds, 1, culture) + " lb";
        }
        // Other units always show at most one decimal.
        return Format(WeightFromKilograms(kilograms), 1, culture) + " " + WeightSymbol;
    }

    /// <summary>Einheit im Eingabefeld.</summary>
    public string WeightInputSymbol => Weight == WeightUnit.Stones ? "st lb" : WeightSymbol;

    public string FormatWeightInput(decimal? kilograms, System.Globalization.CultureInfo? culture = null)
    {
        // Null gives an empty field, and TryParseWeightInput reads an empty field back as null.
        if (kilograms is not decimal value)
        {
            return "";
        }
        if (Weight == WeightUnit.Stones)
        {
            var (stones, pounds) = SplitStones((double)value);
            return stones.ToString(culture ?? Core.Model.ProfileAreaSeries.CurrentCulture())
                + " st " + Format(pounds, 1, culture) + " lb";
        }
        // This text has no unit symbol. The stone text keeps " st " and " lb", which parsing skips
        // because it only picks out digits.
        return Format(WeightFromKilograms((double)value), 1, culture);
    }

    /// <summary>
    /// This matches unsigned numbers with an optional dot or comma decimal part. A minus sign and
    /// any words are not part of the match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex InputNumber = new(@"\d+(?:[.,]\d+)?");

    /// <summary>
    /// Liest das Eingabefeld wieder zurück in Kilogramm. Leere Eingabe ergibt null,
    /// eine unpassende Anzahl Zahlen liefert false.
    /// </summary>
    public bool TryParseWeightInput(string text, out decimal? kilograms)
    {
        // Kilograms stays null on empty input and on every failed parse.
        kilograms = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        var numbers = new System.Collections.Generic.List<double>();
        foreach (System.Text.RegularExpressions.Match match in InputNumber.Matches(text))
        {
            // The comma becomes a dot, so "11,5" and "11.5" both parse under the invariant
            // culture.
            numbers.Add(double.Parse(match.Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture));
        }
        double total;
        // In stones, one number means whole stones with 0 lb, and two numbers mean stones and
        // pounds. Other units need exactly one number, so "2 3" fails.
        if (Weight == WeightUnit.Stones && numbers.Count is 1 or 2)
        {
            total = StonesToKilograms(numbers[0], numbers.Count == 2 ? numbers[1] : 0);
        }
        else if (Weight != WeightUnit.Stones && numbers.Count == 1)
        {
            total = WeightToKilograms(numbers[0]);
        }
        else
        {
            return false;
        }
        // The result is rounded to one decimal, the same precision the field displays. For
        // example, "11 st 0,3 lb" gives about 69.989, which becomes 70.0.
        kilograms = Math.Round((decimal)total, 1, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// The "#" digits drop trailing zeros, so with 2 decimals 5.2 is shown with one decimal only.
    /// With 0 decimals the value is rounded to a whole number. When no culture is given,
    /// ProfileAreaSeries.CurrentCulture() decides the separator.
    /// </summary>
    private static string Format(double value, int decimals, System.Globalization.CultureInfo? culture) =>
        value.ToString(
            decimals == 0 ? "0" : "0." + new string('#', decimals),
            culture ?? Core.Model.ProfileAreaSeries.CurrentCulture());
}
