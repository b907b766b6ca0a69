/*
 * Replaces the chart tracker text. A terrain profile shows distance, height and slope,
 * interpolated at the hovered X. Other series show an elapsed time and a value. HeightAt and
 * SlopePercentAt assume Points sorted by X. CurrentCulture is also used by PlotText and
 * TrainingMetricsLineSeries.
 */
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using BrinoLin.Core.Services;
using OxyPlot;
using OxyPlot.Series;
using System.Globalization;

namespace BrinoLin.Core.Model
{
    // An area series that, when showing the terrain profile, reports the distance,
    // height and slope of the nearest data point via the chart's tracker.
    public class ProfileAreaSeries : AreaSeries
    {
        /// <summary>
        /// Evaluated on every access, so it follows the current distance unit.
        /// </summary>
        static double MetersPerUnit => Services.UnitConverter.Current.DistanceToMeters(1);

        // Span used to estimate the slope at a point (smooths out altitude noise).
        const double SlopeHalfWindowMeters = 15;

        public bool IsTerrainProfile { get; set; }

        // Tracker line label for the time series; defaults to the (non-localized) Y axis title.
        public string TrackerValueTitle { get; set; }

        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            // The base returns null when nothing is near the pointer; that is passed on unchanged.
            var result = base.GetNearestPoint(point, interpolate);
            if (result == null)
                return result;

            if (IsTerrainProfile)
            {
                // Interpolating the height and slope needs a segment, so at least two points; with
                // fewer, the base text is kept.
                if (Points.Count >= 2)
                {
                    double x = result.DataPoint.X;
                    // The height goes to metres here, and FormatPoint converts it back into
                    // display units.
                    result.Text = FormatPoint(x, (decimal)UnitConverter.Current.ElevationToMeters(HeightAt(x)), (decimal)SlopePercentAt(x));
                }
            }
            else
            {
                result.Text = FormatTimePoint(result.DataPoint.X, result.DataPoint.Y,
                    TrackerValueTitle ?? YAxis?.Title);
            }

            return result;
        }

        public static string FormatTimePoint(double minutes, double value, string valueTitle)
        {
            // X is in minutes. Example: 1.5 becomes 90 seconds.
            string time = DurationFormatter.Format(System.TimeSpan.FromSeconds((long)System.Math.Round(minutes * 60)));
            string v = value.ToString("0.##", CurrentCulture());
            return string.IsNullOrEmpty(valueTitle)
                ? $"{PlotText.Time}: {time}\n{v}"
                : $"{PlotText.Time}: {time}\n{valueTitle}: {v}";
        }

        public static string FormatPoint(double distance, decimal height, decimal slopePercent)
        {
            var culture = CurrentCulture();
            // Example: 12.34, 456 m and 3.24 % give "12.3 km · 456 m · +3.2 %" with metric
            // symbols; the sign is shown for positive slopes.
            return string.Format(culture, "{0:0.0} {3} · {1:0} {4} · {2:+0.0;-0.0;0.0} %",
                distance, UnitConverter.Current.ElevationFromMeters((double)height),
                slopePercent,
                UnitConverter.Current.DistanceSymbol, UnitConverter.Current.ElevationSymbol);
        }

        internal static CultureInfo CurrentCulture()
        {
            // Prefers the language of a registered ResxTextProvider, and falls back to the thread
            // culture when none is resolved.
            if (Mvx.IoCProvider?.TryResolve<IMvxTextProvider>(out var provider) is true && provider is ResxTextProvider resxProvider)
                return resxProvider.CurrentLanguage;

            return CultureInfo.CurrentCulture;
        }

        // Data point at (or linearly interpolated between) a distance along the profile.
        double HeightAt(double distance)
        {
            // Outside the profile the height is clamped to the end values.
            if (distance <= Points[0].X)
                return Points[0].Y;
            if (distance >= Points[Points.Count - 1].X)
                return Points[Points.Count - 1].Y;

            // binary search for the segment containing the distance
            int lo = 0, hi = Points.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Points[mid].X < distance)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            // Here distance > Points[0].X, so the search never ends at 0 and lo − 1 is a valid
            // index.
            var b = Points[lo];
            var a = Points[lo - 1];
            double span = b.X - a.X;
            // A zero-width segment (duplicate X) returns the later point's height instead of
            // dividing by zero.
            return span <= 0 ? b.Y : a.Y + (b.Y - a.Y) * ((distance - a.X) / span);
        }

        double SlopePercentAt(double distance)
        {
            // Example: with km units, 15 m becomes 0.015, so the slope spans ±15 m, cut short at
            // the profile ends.
            double halfWindow = SlopeHalfWindowMeters / MetersPerUnit;
            double from = System.Math.Max(Points[0].X, distance - halfWindow);
            double to = System.Math.Min(Points[Points.Count - 1].X, distance + halfWindow);
            if (to <= from)
                return 0;
            // Rise in metres over run in metres, times 100. Example: 1.5 m over 30 m gives 5 %.
            return UnitConverter.Current.ElevationToMeters(HeightAt(to) - HeightAt(from)) / ((to - from) * MetersPerUnit) * 100;
        }
    }
}
