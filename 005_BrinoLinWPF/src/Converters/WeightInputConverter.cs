using System.Globalization;
using System.Windows.Data;

using BrinoLin.Core.Services;

using MvvmCross;
using MvvmCross.Localization;

namespace BrinoLin.WPF.Converters;

/// <summary>
/// Converts the user's body weight between the kilogram data model (decimal? kg) and the input/display form
/// of the active unit system. While the kilogram value and the unit system are unchanged, the text as typed
/// is shown back; otherwise the kilogram value is formatted again.
/// </summary>
public class WeightInputConverter : IValueConverter {
    public static WeightInputConverter Instance { get; } = new WeightInputConverter();

    /// <summary>
    /// These three fields remember the last accepted input so a round trip does not reformat what
    /// the user is typing.
    /// </summary>
    private UnitConverter typedUnits;
    private decimal? typedKilograms;
    private string typedText;

    private static CultureInfo AppCulture =>
        (Mvx.IoCProvider.Resolve<IMvxTextProvider>() as BrinoLin.Core.Services.ResxTextProvider)?.CurrentLanguage
        ?? CultureInfo.CurrentCulture;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        decimal? kilograms = value as decimal?;
        // The typed text is echoed only if the unit system is the same instance and the model
        // still holds the parsed kilograms; a change to either reformats.
        if (typedText != null && ReferenceEquals(typedUnits, UnitConverter.Current) && typedKilograms == kilograms) {
            return typedText;
        }
        return UnitConverter.Current.FormatWeightInput(kilograms, AppCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        var text = value as string;
        // Unparseable text leaves the source untouched, so the model keeps its last valid weight.
        if (!UnitConverter.Current.TryParseWeightInput(text, out var kilograms)) {
            return System.Windows.Data.Binding.DoNothing;
        }
        // The cache is set only after a successful parse.
        typedUnits = UnitConverter.Current;
        typedKilograms = kilograms;
        typedText = text;
        return kilograms;
    }
}
