namespace BrinoLin.Core.Services;

/// <summary>
/// Steuerung für die Fahrerkamera der topografischen 3D-Karte.
/// </summary>
public interface ITopographicDriverMapView
{
    /// <summary>
    /// Schaltet zwischen Fahrerkamera und normaler Ansicht um.
    /// </summary>
    void SetDriverView(bool enabled);
    /// <summary>
    /// Die Position ist in Metern entlang der Strecke angegeben.
    /// </summary>
    void UpdateCurrentPosition(double positionMeters);
    void ZoomCameraIn();
    void ResetCameraZoom();
    void ZoomCameraOut();
}
