/*
 * Fixed sample values for design-time data binding of an ergometer data display. The object can be
 * constructed without any running device or container. The constructor fills ErgoData with
 * plausible readings, and the flags default to true so that every conditional part of the view
 * shows. An ImageService is created directly so image bindings resolve.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;

namespace BrinoLin.WPF.Design;

public class ErgoDataControlDesign
{
    public TimeSpan DisplayTime { get; set; } = TimeSpan.FromSeconds(99);

    public bool AntInterfaceConfigured { get; set; } = true;
    public bool AntInterfaceConnected { get; set; } = true;
    public bool IsTopographicProfile { get; set; } = true;
    public bool AutomaticGearShifter { get; set; } = true;

    public ImageService ImageService { get; set; } = new ImageService();

    public ErgoDataControlDesign()
    {
        ErgoData = new ErgometerData
        {
            Time = TimeSpan.FromSeconds(99),
            Pulse = 55,
            Cadence = 99,
            Power = 120,
            Speed = 25.9M,
            Gear = 9,
            Calories = 203,
            AverageSpeed = 24.3M,
            AveragePulse = 131,
            AveragePower = 112,
            AverageCadence = 88M,
            Steigung = 7.5M,
            Height = 812,
            DistanceLeft = 4.2M,
        };
    }

    public ErgometerData ErgoData { get; set; }
}
