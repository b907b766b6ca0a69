/*
 * Returns the localized display name of any unit enum value from the PreferencesViewModel text
 * set, and returns null for input that is not an enum.
 */
using System.Globalization;
using System.Windows.Data;

using BrinoLin.Selections;

using MvvmCross;
using MvvmCross.Localization;
using Loc = BrinoLin.Core.ViewModels;

namespace BrinoLin.WPF.Converters;

public class UnitTextConverter : IValueConverter {
    public static UnitTextConverter Instance { get; } = new UnitTextConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        if (value is not Enum unit) {
            return null;
        }
        // The key joins the enum type name and the value name, so a hypothetical value Metric of
        // an enum named Length becomes "UnitLengthMetric". A value named "System" in any enum maps
        // to the single key "UnitFollowSystem".
        var key = unit.ToString() == "System"
            ? "UnitFollowSystem"
            : $"Unit{unit.GetType().Name}{unit}";
        return Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", nameof(Loc.PreferencesViewModel), key);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
