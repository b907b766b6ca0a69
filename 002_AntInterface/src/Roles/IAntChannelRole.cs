namespace AntInterface.Roles;

/// <summary>
/// Aufgabe eines ANT-Kanals in einem Betriebsmodus: konfiguriert den Kanal
/// und bedient seine Antwortkanäle. Start konfiguriert, Stop räumt auf.
/// </summary>
internal interface IAntChannelRole
{
    /// <summary>
    /// Start configures and opens the channel and subscribes to its responses.
    /// </summary>
    void Start();
    /// <summary>
    /// Stop must tolerate a role whose Start never ran, which is why the roles use null-conditional
    /// calls on the channel.
    /// </summary>
    void Stop();
}
