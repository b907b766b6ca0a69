/*
 * Builds the header text for one group of a grouped collection view of trainings. The result is
 * the group name followed by " - " and a summary computed from the group's Training items. Both
 * parts are localized through the TrainingSessionsViewModel text set.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Data;

using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Selections;

using MvvmCross;
using MvvmCross.Localization;
using Loc = BrinoLin.Core.ViewModels;

namespace BrinoLin.WPF.Converters;

public class TrainingGroupHeaderConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        if (value is not CollectionViewGroup group) {
            return null;
        }

        var text = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        // Month names follow the language selected in the app when the provider is a
        // ResxTextProvider, and otherwise follow the thread's current culture.
        var culture2 = (text as BrinoLin.Core.Services.ResxTextProvider)?.CurrentLanguage ?? CultureInfo.CurrentCulture;

        // A DateTime group name becomes a month and year, for example "March 2024" in an English
        // culture. The three profile types are compared by their string conversion. Any other
        // name, including null, falls through to "TypeFree".
        var groupName = group.Name switch {
            DateTime date => date.ToString("MMMM yyyy", culture2),
            string name when name == (string)ProfileType.PulseControlled => Localize("TypePulse"),
            string name when name == (string)ProfileType.PowbrinoLinled => Localize("TypePower"),
            string name when name == (string)ProfileType.Topographic => Localize("TypeTopographic"),
            _ => Localize("TypeFree"),
        };

        var summary = TrainingSummary
            .From(group.Items.OfType<Training>())
            .Format(Localize);

        return $"{groupName} - {summary}";

        // This local function captures the provider resolved above, and it is passed to the
        // summary's Format method so that both parts of the header use the same texts.
        string Localize(string key) => text.GetText("", nameof(Loc.TrainingSessionsViewModel), key);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
