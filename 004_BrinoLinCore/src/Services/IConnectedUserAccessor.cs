namespace BrinoLin.Core.Services;

/// <summary>
/// Liefert die Id des angemeldeten Benutzers; null, solange niemand angemeldet ist.
/// </summary>
public interface IConnectedUserAccessor
{
    int? ConnectedUserId { get; }
}
