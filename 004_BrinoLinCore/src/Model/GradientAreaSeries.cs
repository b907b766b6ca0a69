/*
 * Fills the area under an elevation profile, colouring it by the slope of fixed-length horizontal
 * windows. Render finds the visible index range and derives a window length in metres from the
 * pixel scale. It then walks windows aligned to multiples of that length and merges neighbouring
 * windows of the same colour into one polygon. Finally it draws one polygon batch per colour. Both
 * binary searches need points, and the optional distances, sorted ascending.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;

namespace BrinoLin.Core.Model
{
    // Fills the area under the profile line; the fill colour follows the gradient
    // of the segment between two neighbouring data points. MetersPerUnit converts the
    // x axis units (km or miles) into metres — set it before rendering.
    public class GradientAreaSeries : XYAxisSeries
    {
        // Don't smooth over shorter horizontal distances than this.
        private const double MinWindowMeters = 30;
        // Smooth over at least this many pixels' worth of horizontal distance.
        private const double MinWindowPixels = 4;

        /// <summary>
        /// Starts empty, so Render draws nothing until SetData supplies at least two points.
        /// </summary>
        List<DataPoint> points = new List<DataPoint>();
        /// <summary>
        /// When set, holds one position per point, in the same units as X (it is scaled with
        /// MetersPerUnit).
        /// </summary>
        List<double> distancesKm;

        /// <summary>
        /// Read from the current unit converter when the series is created, so a later unit change
        /// needs this set again.
        /// </summary>
        public double MetersPerUnit { get; set; } = Services.UnitConverter.Current.DistanceToMeters(1);
        public double MetersPerHeightUnit { get; set; } = Services.UnitConverter.Current.ElevationToMeters(1);
        public Func<double, OxyColor> ColorForGradient { get; set; } = _ => OxyColors.Gray;

        // Use the cumulative track distance instead of the (typically compressed)
        // chart x coordinate when computing gradient windows.
        public void SetData(List<DataPoint> points, List<double> distancesKm = null)
        {
            // Both lists are kept by reference; distancesKm is indexed by point index and must
            // match points in length.
            this.points = points;
            this.distancesKm = distancesKm;
        }

        double Position(int i) => distancesKm == null ? points[i].X : distancesKm[i];

        protected override void UpdateMaxMin()
        {
            base.UpdateMaxMin();
            // The axes get their range from this series' own point list.
            InternalUpdateMaxMin(points);
        }

        public override void Render(IRenderContext rc)
        {
            if (points.Count < 2 || XAxis == null || YAxis == null)
                return;

            // One point before the visible minimum and the first at or after the maximum, so the
            // fill reaches both plot edges.
            int first = Math.Max(0, FirstIndexAtOrAfter(XAxis.ActualMinimum) - 1);
            int last = Math.Min(points.Count - 1, FirstIndexAtOrAfter(XAxis.ActualMaximum));
            if (last <= first)
                return;

            double baseY = YAxis.ActualMinimum;
            double plotWidthPixels = Math.Abs(XAxis.Transform(XAxis.ActualMaximum) - XAxis.Transform(XAxis.ActualMinimum));
            if (plotWidthPixels < 1)
                return;
            double xUnitsPerPixel;
            if (distancesKm == null)
            {
                xUnitsPerPixel = (XAxis.ActualMaximum - XAxis.ActualMinimum) * MetersPerUnit / plotWidthPixels;
            }
            else
            {
                // With separate distances the chart X may be compressed, so metres per pixel are
                // measured across the visible points instead of the axis range.
                double spacingPx = Math.Abs(XAxis.Transform(points[last].X) - XAxis.Transform(points[first].X));
                if (spacingPx < 1)
                    return;
                xUnitsPerPixel = (Position(last) - Position(first)) * MetersPerUnit / spacingPx;
            }
            // Example: 12 m per pixel gives 48 m, rounded up to 50, which is above the 30 m
            // minimum.
            double windowMeters = Math.Max(MinWindowMeters, RoundUpToNiceStep(MinWindowPixels * xUnitsPerPixel));

            var polygonsByColor = new Dictionary<OxyColor, IList<IList<ScreenPoint>>>();
            // One polygon: the profile points from..to, then down to the baseline at both ends.
            void AddPolygon(int from, int to, OxyColor color)
            {
                if (!polygonsByColor.TryGetValue(color, out var polys))
                    polygonsByColor[color] = polys = new List<IList<ScreenPoint>>();
                var poly = new List<ScreenPoint>(to - from + 3);
                for (int k = from; k <= to; k++)
                    poly.Add(Transform(points[k]));
                poly.Add(Transform(points[to].X, baseY));
                poly.Add(Transform(points[from].X, baseY));
                polys.Add(poly);
            }

            // Backs up to the first point of the window that contains the first visible position,
            // so window boundaries stay fixed while scrolling.
            int start = Math.Min(first, FirstPositionIndexAtOrAfter(Math.Floor(Position(first) * MetersPerUnit / windowMeters) * windowMeters / MetersPerUnit));
            int runStart = start;
            OxyColor runColor = default;
            bool hasRun = false;

            // Each step covers one `windowMeters` segment of equal horizontal distance,
            // colour-coded by the resulting average slope.
            int i;
            for (i = start; i < last; i++)
            {
                // Next window boundary after this point. Example: 50 m windows and position 0.12
                // km with 1000 m per unit give floor(2.4) + 1 = 3, so 150 m, or 0.15 km.
                double segmentEnd = (Math.Floor(Position(i) * MetersPerUnit / windowMeters) + 1) * windowMeters / MetersPerUnit;
                // At least i + 1, so the loop advances even when points lie further apart than a
                // window.
                int segmentEndIndex = Math.Min(points.Count - 1, Math.Max(i + 1, FirstPositionIndexAtOrAfter(segmentEnd)));
                double horizontalMeters = (Position(segmentEndIndex) - Position(i)) * MetersPerUnit;
                // Duplicate positions give zero horizontal distance; the slope is then taken as 0.
                double gradientPercent = horizontalMeters != 0
                    ? (points[segmentEndIndex].Y - points[i].Y) * MetersPerHeightUnit / horizontalMeters * 100
                    : 0;
                var runGradientColor = ColorForGradient(gradientPercent);

                if (hasRun && runGradientColor != runColor)
                {
                    // The run ends at this window's first point, which the next run also starts
                    // at, so the polygons touch.
                    AddPolygon(runStart, i, runColor);
                    runStart = i;
                }
                runColor = runGradientColor;
                hasRun = true;

                // The loop's i++ starts the next window at segmentEndIndex; after the loop, i is
                // the last window's end index and may lie past last.
                i = segmentEndIndex - 1;
            }

            if (hasRun)
                AddPolygon(runStart, i, runColor);

            rc.PushClip(GetClippingRect());
            foreach (var gradient in polygonsByColor)
            {
                // Each colour's polygons are filled and outlined in that colour with a single
                // call.
                rc.DrawPolygons(gradient.Value, gradient.Key, gradient.Key,
                    1, EdgeRenderingMode.Automatic, null, LineJoin.Miter);
            }
            rc.PopClip();
        }

        ScreenPoint Transform(double x, double y) => Transform(new DataPoint(x, y));

        static double RoundUpToNiceStep(double value)
        {
            if (value <= 0)
                return 0;
            // Rounds up to 1, 2 or 5 times a power of ten. Example: 130 → 1.3 × 100 → 200.
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double normalized = value / magnitude;
            return (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;
        }

        /// <summary>
        /// Lower-bound search on Position; returns points.Count when every position is smaller.
        /// </summary>
        int FirstPositionIndexAtOrAfter(double position)
        {
            int lo = 0, hi = points.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Position(mid) < position)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Same lower bound, on the raw chart X coordinate.
        /// </summary>
        int FirstIndexAtOrAfter(double x)
        {
            int lo = 0, hi = points.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (points[mid].X < x)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }
    }
}
