namespace BrinoLin.Model.Services;

/// <summary>
/// Defines the Preferences key and the scoping of a device.
/// </summary>
/// <param name="key">The key under which the device is saved in the preferences.</param>
/// <param name="userScoped">True when the device is saved per user.</param>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class PreferencesAttribute(string key, bool userScoped = false) : Attribute
{
    /// <summary>
    /// Key under which the device's settings are stored.
    /// </summary>
    public string Key { get; } = key;
    /// <summary>
    /// When true the settings are stored per user, otherwise they are shared.
    /// </summary>
    public bool UserScoped { get; } = userScoped;
}
