/*
 * Turns a Sex value into display text for bindings. Male, Female and Diverse are looked up as
 * localized strings in the UsersViewModel text set, and any other Sex value shows its own
 * DisplayText.
 */
using System.Globalization;
using System.Windows.Data;

using BrinoLin.Selections;

using MvvmCross;
using MvvmCross.Localization;
using Loc = BrinoLin.Core.ViewModels;

namespace BrinoLin.WPF.Converters;

public class SexTextConverter : IValueConverter {
    public static SexTextConverter Instance { get; } = new SexTextConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        if (value is not Sex sex) {
            return null;
        }

        var key = sex == Sex.Male ? "SexMale"
            : sex == Sex.Female ? "SexFemale"
            : sex == Sex.Diverse ? "SexDiverse"
            : null;

        // The text provider is resolved from the MvvmCross IoC container on every conversion, so
        // the container must be set up before any binding that uses this converter is evaluated.
        return key == null
            ? sex.DisplayText
            : Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", nameof(Loc.UsersViewModel), key);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
