using OxyPlot.Series;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Ein eigener Pie-Slice, der zusätzlich den Zonennamen trägt.
/// </summary>
public sealed class PulseZonePieSlice : PieSlice
{
    public PulseZonePieSlice(string zoneName, string label, double value)
        : base(label, value)
    {
        // Kept apart from the label so the zone can be found even when the label text is formatted
        // for display.
        ZoneName = zoneName;
    }

    public string ZoneName { get; }
}

public record PulseZoneLegendItem(int ZoneIndex, string Header, string Percent);
