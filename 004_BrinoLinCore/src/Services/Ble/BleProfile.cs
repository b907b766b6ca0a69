namespace BrinoLin.Core.Services.Ble;

/// <summary>Das Geräteprofil eines BLE-Ergometers.</summary>
public enum BleProfile
{
    /// <summary>
    /// Unknown ist der Standardwert, solange kein Profil erkannt wurde.
    /// </summary>
    Unknown,
    Ftms,
    TacxFec,
}
