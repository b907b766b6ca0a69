using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Ec2;
using BrinoLin.Selections;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Passed into the connect dialog and read back afterwards; the dialog writes Cancelled,
/// ConnectedBaudRate and the pulse-meter results.
/// </summary>
public class ErgometerConnectionRequest
{
    public ErgometerConnectionRequest(IErgometer ergometer)
    {
        Ergometer = ergometer;
        // Defaults allow the simulator fallback and let a successful serial connect save its port;
        // callers override them in the initializer.
        AllowSimulatorFallback = true;
        PersistOnSuccess = true;
    }

    /// <summary>
    /// Its runtime type picks the connection method: BLE, ANT+ FE-C or serial.
    /// </summary>
    public IErgometer Ergometer { get; }

    /// <summary>Set to true when the connection was cancelled.</summary>
    public bool Cancelled { get; set; }

    public bool AllowSimulatorFallback { get; init; }

    /// <summary>COM port from preferences. Empty — wait for another device; nonexistent — poll until it exists.</summary>
    public string? Port { get; init; }

    /// <summary>Baud rate recorded on the ergometer — tried first when reconnecting.</summary>
    public int? KnownBaudRate { get; init; }

    /// <summary>Actual baud rate that answered the ergometer request.</summary>
    public int? ConnectedBaudRate { get; set; }

    /// <summary>BLE address of the ergometer — null until found by scan or preferences.</summary>
    public ulong? BleAddress { get; init; }

    /// <summary>Bluetooth name of the ergometer (localized view information).</summary>
    public string? BleDeviceName { get; init; }

    /// <summary>Display name of the ergometer, nullable — order information, not a fact.</summary>
    public string? ErgometerName { get; init; }

    /// <summary>Display name of the pulse meter, nullable — order information, not a fact.</summary>
    public string? PulsmesserName { get; init; }

    /// <summary>Connection type of the pulse meter — ANT+ or Bluetooth LE.</summary>
    public DeviceConnectionType PulsmesserConnectionType { get; init; }

    /// <summary>BLE address of the pulse meter — null until found by scan or preferences.</summary>
    public ulong? PulsmesserBleAddress { get; init; }

    /// <summary>The opened, shared ANT+ stick — null without a stick.</summary>
    public AntInterfaceLauncher? AntInterface { get; init; }

    /// <summary>Connected pulse meter — null until one has been connected.</summary>
    public BlePulsmesser? ConnectedPulsmesser { get; set; }

    /// <summary>User already confirmed an uncertain ANT+ HRM candidate.</summary>
    public bool PulsmesserAntHrmConfirmed { get; set; }

    /// <summary>Transient requests (device preview) do not write the port preference.</summary>
    public bool PersistOnSuccess { get; init; }
}
