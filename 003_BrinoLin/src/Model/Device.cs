/*
 * Stores one configured device for a user: its role, its connection type, the settings for each
 * transport (serial, ANT+ and BLE) and the power range an ergometer accepts. The two computed
 * properties derive from the BLE fields whether a fixed device is chosen and which address to
 * connect to.
 */
using BrinoLin.Selections;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrinoLin.Model
{
  public class Device : Entity
  {
    /// <summary>
    /// True only when the flag is set and the address is not blank, so a stored address is ignored
    /// while the flag is off.
    /// </summary>
    public bool HasBleSpecificDevice
    {
      get => BleUseSpecificDevice && !string.IsNullOrWhiteSpace(BleDeviceAddress);
    }

    public ulong? BleAddressForConnection
    {
      get
      {
        // Parses the address as plain hexadecimal, e.g. "1A2B" gives 6699. Text with colons fails
        // TryParse and yields null, as does any case where HasBleSpecificDevice is false.
        return HasBleSpecificDevice && ulong.TryParse(BleDeviceAddress, System.Globalization.NumberStyles.HexNumber, null, out var addr) ? addr : null;
      }
    }

    public string Name { get; set; }
    public DeviceRole Rolle { get; set; }
    public DeviceConnectionType ConnectionType { get; set; }

    public string SerialPort { get; set; }
    public int? SerialBaudRate { get; set; }

    public bool AntFecUseSpecificDevice { get; set; }
    public int? AntFecDeviceNumber { get; set; }

    public bool AntHrmUseSpecificDevice { get; set; }
    public int? AntHrmDeviceNumber { get; set; }

    public bool BleUseSpecificDevice { get; set; }
    public string BleDeviceAddress { get; set; }
    public string BleDeviceName { get; set; }

    /// <summary>Kleinste einstellbare Ziel-Leistung bei diesem Ergometer (default 25 W).</summary>
    public int PowerMin { get; set; } = DefaultPowerMin;

    /// <summary>Größte einstellbare Ziel-Leistung bei diesem Ergometer (default 400 W).</summary>
    public int PowerMax { get; set; } = DefaultPowerMax;

    /// <summary>Schrittweite für Leistungs-Vorgaben bei diesem Ergometer (default 5 W).</summary>
    public int PowerStep { get; set; } = DefaultPowerStep;

    /// <summary>Standard-Grenzen/-Schritt (BrinoLin-Vorgabe: 25–400 W, 5-W-Schritte).</summary>
    public const int DefaultPowerMin = 25;
    public const int DefaultPowerMax = 400;
    public const int DefaultPowerStep = 5;

    /// <summary>
    /// Nullable, so a device can exist without an owning user. The ForeignKey attribute ties this
    /// column to the User navigation.
    /// </summary>
    public int? User_id { get; set; }
    [ForeignKey(nameof(User_id))]
    public virtual User User { get; set; }
  }
}
