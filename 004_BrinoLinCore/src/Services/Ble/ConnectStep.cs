namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Das Ergebnis eines einzelnen Verbindungsversuchs.
/// </summary>
internal enum ConnectStep
{
    /// <summary>
    /// ConnectedAssumed heißt verbunden, ohne dass die Verbindung bestätigt wurde.
    /// </summary>
    Connected,
    ConnectedAssumed,
    Retry,
    Fail,
}
