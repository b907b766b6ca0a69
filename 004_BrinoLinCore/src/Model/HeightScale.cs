using System;

namespace BrinoLin.Core.Model
{
    // Chooses a compact vertical display range for profile views so that a small
    // terrain band does not get stretched across the full height of the control.
    public static class HeightScale
    {
        // Keeps the selected extreme comfortably inside the plot.
        const double HeadroomFactor = 1.05;
        // Avoids a degenerate axis for a flat profile.
        const double MinimumSpan = 50;
        // Treats readings just above sea level as sea level.
        const double ZeroTolerance = 2;
        // For a low-lying terrain profile, extending the axis to zero is only
        // useful if the low terrain remains visible; otherwise the vertical
        // detail collapses back into a nearly flat line.
        const double ZeroBaselineMaxShare = 0.3;

        // Upper axis limits to choose from, smallest first.
        static readonly double[] Steps = [50, 100, 150, 200, 250, 300, 400, 500, 750, 1000, 1500, 2000, 2500, 3000];

        public static (double Minimum, double Maximum) Compute(double minHeight, double maxHeight)
        {
            if (maxHeight < minHeight)
                (minHeight, maxHeight) = (maxHeight, minHeight);

            // Headroom is applied before snapping to a step. Example: a peak of 480 becomes 504
            // and then 750.
            double limit = NiceUpperBound(maxHeight * HeadroomFactor);
            // The baseline goes to 0 only if the lowest point is no higher than 30 % of the upper
            // limit; otherwise the view zooms in on the band.
            if (minHeight >= -ZeroTolerance && minHeight <= limit * ZeroBaselineMaxShare)
                return (0, limit);

            // At least 1 so that a flat profile still gets padding.
            double span = Math.Max(maxHeight - minHeight, 1);
            double padding = span * 0.05;
            double tick = span < 100 ? 10 : span < 500 ? 50 : span < 2000 ? 100 : 500;

            double lower = Math.Floor((minHeight - padding) / tick) * tick;
            double upper = Math.Ceiling((maxHeight + padding) / tick) * tick;
            if (upper - lower < MinimumSpan)
                upper = lower + MinimumSpan;

            return (lower, upper);
        }

        // Only for large peaks: ceiling to the next multiple of 500 so the axis never ends below the highest point.
        static double NiceUpperBound(double value)
        {
            foreach (var step in Steps)
            {
                if (value <= step)
                    return step;
            }

            // Above 3000 the limit is the next multiple of 500.
            return Math.Ceiling(value / 500) * 500;
        }
    }
}
