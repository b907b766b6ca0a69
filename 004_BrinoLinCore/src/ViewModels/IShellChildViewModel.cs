namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Ein Ansichtsmodell, das die Shell der Anwendung kennt.
/// </summary>
public interface IShellChildViewModel
{
    /// <summary>
    /// Wird nach dem Erzeugen gesetzt, damit das Modell die Shell erreicht.
    /// </summary>
    ShellViewModel Shell { get; set; }
}
