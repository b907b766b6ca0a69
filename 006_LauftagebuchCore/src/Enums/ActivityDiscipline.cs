namespace Lauftagebuch.Core.Enums;

/// <summary>
/// Beschreibt die technische Sportart einer ausgewerteten Aktivität.
/// </summary>
public enum ActivityDiscipline
{
    /// <summary>
    /// Running is what this importer always assigns.
    /// </summary>
    Running = 0,
    Walking = 1,
    Hiking = 2,
    Cycling = 3,
    Other = 4,
}
