using BrinoLin.Core.Services;
using OxyPlot;
using OxyPlot.Series;

namespace BrinoLin.Core.Model
{
    // A line that, when hovered in the training diagrams, also reports its metric
    // name and value in the tracker. XIsDistance switches the point's X coordinate
    // from minutes to the distance in the configured unit (km or miles).
    public class TrainingMetricsLineSeries : LineSeries
    {
        public required string MetricLabel { get; init; }
        public bool XIsDistance { get; set; }

        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            var result = base.GetNearestPoint(point, interpolate);
            if (result == null)
                return result;

            // Distance mode labels with two decimals and the unit; time mode reuses the minutes
            // formatting.
            result.Text = XIsDistance
                ? string.Format(ProfileAreaSeries.CurrentCulture(), "{0:0.00} {3}\n{1}: {2:0.##}",
                    result.DataPoint.X, MetricLabel, result.DataPoint.Y, UnitConverter.Current.DistanceSymbol)
                : ProfileAreaSeries.FormatTimePoint(result.DataPoint.X, result.DataPoint.Y, MetricLabel);
            return result;
        }
    }
}
