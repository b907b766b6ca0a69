/*
 * Records identifying ANT+ trainers and heart-rate monitors; FinderText repeats the display label.
 */
namespace BrinoLin.Core.Services.Ant
{
    /// <summary>
    /// Equality uses both fields, so equal numbers with different transmission types differ but
    /// show identical labels.
    /// </summary>
    public record AntFecDeviceInfo(ushort DeviceNumber, byte TransmissionType)
    {
        public string DisplayName => $"ANT+ Trainer (Geräte-Nr. {DeviceNumber})";
        public string FinderText => DisplayName;
    }
    public record AntHrmDeviceInfo(ushort DeviceNumber, byte TransmissionType)
    {
        public string DisplayName => $"ANT+ Pulsmesser (Geräte-Nr. {DeviceNumber})";
        public string FinderText => DisplayName;
    }
}
