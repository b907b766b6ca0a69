using System.Windows;
using System.Windows.Media;
using BrinoLin.Model;

namespace BrinoLin.WPF.Controls;

/// <summary>
/// Draws a route from the coordinates of its profile's points, the driven part over it and one
/// marked point, fitted into the control (a plain track, without map tiles). The views that show a
/// route share one instance, Shared, and hand it on between them.
/// </summary>
public class TrackMapControl : FrameworkElement
{
    private static readonly Pen TrackPen = new(Brushes.SteelBlue, 3);
    private static readonly Pen DrivenPen = new(Brushes.OrangeRed, 3);

    private Profile? profile;
    private IReadOnlyList<TrainingPoint>? drivenPoints;
    private Point? shownPoint;

    public static TrackMapControl Shared { get; } = new();

    public Profile? Profile
    {
        get => profile;
        set { profile = value; InvalidateVisual(); }
    }

    public IReadOnlyList<TrainingPoint>? DrivenPoints
    {
        get => drivenPoints;
        set { drivenPoints = value; InvalidateVisual(); }
    }

    /// <summary>The whole route is shown; the plain track always shows it whole.</summary>
    public bool OverviewMode { get; set; }

    /// <summary>The mouse wheel scrolls the surrounding view; the plain track has no zoom of its own.</summary>
    public bool ScrollWheelForward { get; set; }

    public void ShowPoint(double latitude, double longitude)
    {
        shownPoint = new Point(longitude, latitude);
        InvalidateVisual();
    }

    public void ClearPoint()
    {
        shownPoint = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var track = profile?.ProfilePoints?.OrderBy(p => p.Position)
            .Where(p => p.Latitude is not null && p.Longitude is not null && (p.Latitude != 0 || p.Longitude != 0))
            .Select(p => new Point((double)p.Longitude!.Value, (double)p.Latitude!.Value)).ToList();
        if (track == null || track.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;
        var driven = (drivenPoints ?? []).Where(p => p.Latitude is not null && p.Longitude is not null && (p.Latitude != 0 || p.Longitude != 0))
            .Select(p => new Point((double)p.Longitude!.Value, (double)p.Latitude!.Value)).ToList();

        // Longitude degrees shrink with the cosine of the latitude; north is up.
        double minX = track.Min(p => p.X), maxX = track.Max(p => p.X), minY = track.Min(p => p.Y), maxY = track.Max(p => p.Y);
        var xFactor = Math.Cos((minY + maxY) / 2 * Math.PI / 180);
        var scale = Math.Min((ActualWidth - 20) / Math.Max((maxX - minX) * xFactor, 1e-9), (ActualHeight - 20) / Math.Max(maxY - minY, 1e-9));
        Point ToScreen(Point p) => new(10 + (p.X - minX) * xFactor * scale, ActualHeight - 10 - (p.Y - minY) * scale);

        DrawLine(drawingContext, TrackPen, track.Select(ToScreen).ToList());
        DrawLine(drawingContext, DrivenPen, driven.Select(ToScreen).ToList());
        if (shownPoint is { } shown)
            drawingContext.DrawEllipse(Brushes.Red, null, ToScreen(shown), 6, 6);
    }

    private static void DrawLine(DrawingContext drawingContext, Pen pen, List<Point> points)
    {
        if (points.Count < 2) return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], false, false);
            context.PolyLineTo(points.Skip(1).ToList(), true, false);
        }
        drawingContext.DrawGeometry(null, pen, geometry);
    }
}
