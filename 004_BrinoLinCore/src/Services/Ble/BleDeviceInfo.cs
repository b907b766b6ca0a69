namespace BrinoLin.Core.Services.Ble;

/// <param name="Address">48-Bit-Adresse des Geräts.</param>
/// <param name="Name">Vom Gerät gelieferter Name, leer wenn keiner bekannt ist.</param>
/// <param name="Profile">Anhand der Diensteliste erkanntes Profil.</param>
public record BleDeviceInfo(ulong Address, string Name, BleProfile Profile = BleProfile.Unknown)
{
    /// <summary>Bluetooth-Adresse als zwölf großgeschriebene Hexzeichen.</summary>
    public string AddressHex => Address.ToString("X12");

    /// <summary>
    /// Without a name only the address is shown, e.g. "0A1B2C3D4E5F".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Name) ? AddressHex : $"{Name} ({AddressHex})";

    /// <summary>Anzeige in der Finder-Liste, bei Tacx-Geräten mit Profilhinweis.</summary>
    public string FinderText => Profile == BleProfile.TacxFec
        ? $"{DisplayName} - Tacx FE-C"
        : DisplayName;
}
