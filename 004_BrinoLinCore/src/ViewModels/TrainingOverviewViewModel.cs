using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Model.Services;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>One selectable value of a filter widget: the value and its display text.</summary>
    public record TrainingFilterOption<T>(T? Value, string Text);

    /// <summary>A togglable training type in the filter dialog.</summary>
    public class TrainingTypeFilter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every training type starts out included.
        /// </summary>
        private bool isChecked = true;

        public string Key  {
            get;
            init;
        } = null!;

        public string Header {
            get;
            init;
        } = null!;

        /// <summary>Whether the training type is included in the filter.</summary>
        public bool IsChecked {
            get => isChecked;
            set {
                // No event fires when the value is unchanged.
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }

    /// <summary>Count, total distance, total duration and total ascent of a set of trainings.</summary>
    public record TrainingSummary(int Count, decimal DistanceKm, TimeSpan Duration, decimal Ascent)
    {
        /// <summary>Sums up a set of trainings.</summary>
        public static TrainingSummary From(IEnumerable<Training> trainings)
        {
            int count = 0;
            decimal distanceKm = 0;
            decimal ascent = 0;
            // Duration is summed in seconds as a double and only turned into a TimeSpan after the
            // loop. An empty set gives Count 0 and zero totals.
            double duration = 0;
            foreach (Training t in trainings)
            {
                count++;
                distanceKm += t.DistanceDrivenKm;
                duration += t.Duration;
                // A training without a recorded ascent adds nothing to the total.
                ascent += t.HeightDrivenAscending ?? 0;
            }
            return new TrainingSummary(count, distanceKm, TimeSpan.FromSeconds(duration), ascent);
        }

        /// <summary>Formats the summary via a localized format resource
        /// (the filtered variant when <paramref name="total"/> is given),
        /// inserting the localized units.</summary>
        public string Format(Func<string, string> text, int? total = null)
        {
            // A filtered summary always uses the filtered format, even when Count is 1. The
            // singular form applies only to an unfiltered single training.
            string format = text(total != null
                ? "SummaryFilteredFormat"
                : Count == 1 ? "SummaryFormatSingular" : "SummaryFormat");
            // Placeholders: {0} count, {1} distance, {2} duration as h:mm, {3} ascent, {4} total,
            // {5} distance symbol, {6} elevation symbol. Duration shows whole hours, not wrapped
            // at 24, so 26.5 hours prints as "26:30".
            return string.Format(format,
                Count,
                UnitConverter.Current.DistanceFromMeters((double)DistanceKm * 1000),
                $"{(int)Duration.TotalHours}:{Duration.Minutes:00}",
                UnitConverter.Current.ElevationFromMeters((double)Ascent),
                total,
                UnitConverter.Current.DistanceSymbol,
                UnitConverter.Current.Elevation == ElevationUnit.Foot ? "ft" : "Hm");
        }
    }
}
