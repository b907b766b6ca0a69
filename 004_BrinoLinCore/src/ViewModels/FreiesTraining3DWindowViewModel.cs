/*
 * Adds an optional 3D driver map view to the free-training screen. Once a map view is attached,
 * zoom commands move its camera instead of using the base zoom, and each live position update is
 * also passed to it. It reuses the base view model's text resources and hides the topographic
 * metrics curve.
 */
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Model.Services;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Navigation;

namespace BrinoLin.Core.ViewModels;

public class FreiesTraining3DWindowViewModel : FreiesTrainingWindowViewModel
{
    protected FreiesTraining3DWindowViewModel()
    {
    }

    public FreiesTraining3DWindowViewModel(IMvxNavigationService navigation, EcContext context, BrinoLinApplication app,
        IErgometerFactory ergometerFactory, Prefs prefs, IDialogService dialogService, ImageService imageService,
        IMvxMainThreadAsyncDispatcher mainThreadDispatcher, ISettings settings, StravaUploadFlow stravaUploadFlow)
        : base(navigation, context, app, ergometerFactory, prefs, dialogService, imageService, mainThreadDispatcher,
            settings, stravaUploadFlow)
    {
    }

    protected override bool TopographicMetricsCurveVisible => false;

    public override IMvxLanguageBinder TextSource => new MvxLanguageBinder("", "FreiesTrainingWindowViewModel");

    private ITopographicDriverMapView? DriverMapView { get; set; }

    /// <summary>
    /// The view is stored even when the current profile is not topographic, so later zoom and
    /// position updates still reach it. The initial driver-view switch and position sync happen
    /// only for topographic profiles.
    /// </summary>
    public void AttachDriverMapView(ITopographicDriverMapView driverMapView)
    {
        DriverMapView = driverMapView;
        if (!IsTopographicProfile)
            return;

        DriverMapView.SetDriverView(true);
        DriverMapView.UpdateCurrentPosition(CurrentPositionMeters);
    }

    protected override string TopographicZoomHelpKey => "HelpCameraDistance";

    /// <summary>
    /// Without an attached map view, zooming falls back to the base behaviour. The same null check
    /// is used by the reset and zoom-out overrides.
    /// </summary>
    protected override void TopographicZoomIn()
    {
        if (DriverMapView == null)
        {
            base.TopographicZoomIn();
            return;
        }

        DriverMapView.ZoomCameraIn();
    }

    protected override void TopographicZoomReset()
    {
        if (DriverMapView == null)
        {
            base.TopographicZoomReset();
            return;
        }

        DriverMapView.ResetCameraZoom();
    }

    protected override void TopographicZoomOut()
    {
        if (DriverMapView == null)
        {
            base.TopographicZoomOut();
            return;
        }

        DriverMapView.ZoomCameraOut();
    }

    /// <summary>
    /// The base update runs first, and then the map view, if one is attached, is moved to the same
    /// position in metres.
    /// </summary>
    protected override void UpdateTopographicLiveViews(double positionMeters)
    {
        base.UpdateTopographicLiveViews(positionMeters);
        DriverMapView?.UpdateCurrentPosition(positionMeters);
    }
}
