using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Ein Ansichtsmodell mit möglicherweise ungesicherten Änderungen.
/// <see cref="ConfirmLeaveAsync"/> fragt vor dem Verlassen nach.
/// </summary>
public interface IUnsavedChangesGuard
{
    bool HasUnsavedChanges { get; }
    /// <summary>
    /// Liefert true, wenn die Ansicht verlassen werden darf, auch nach Rückfrage.
    /// </summary>
    Task<bool> ConfirmLeaveAsync();
}
