using BrinoLin.Model;

namespace BrinoLin.Core.Services
{
    /// <summary>
    /// Topografiekarte eines Profils mit der aktuellen Position.
    /// </summary>
    public interface ITopographicMapView
    {
        /// <summary>
        /// Vor dem Melden einer Position muss ein Profil gezeigt werden, damit die Meter einer
        /// Strecke zugeordnet werden können.
        /// </summary>
        void ShowTrack(Profile profile);
        /// <summary>
        /// Position in Metern entlang des gezeigten Profils.
        /// </summary>
        void UpdateCurrentPosition(double positionMeters);
        void ZoomIn();
        void ResetZoom();
        void ZoomOut();
    }
}
