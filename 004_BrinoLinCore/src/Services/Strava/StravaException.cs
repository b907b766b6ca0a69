namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Ein Strava-Fehler; <see cref="Kind"/> sagt, welcher Art er ist.
/// </summary>
public class StravaException(StravaErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public StravaErrorKind Kind { get; } = kind;
}
