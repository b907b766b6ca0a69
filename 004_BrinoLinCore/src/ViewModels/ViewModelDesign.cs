/*
 * Design-time subclasses of the view models. Each one fills fixed sample data and returns a
 * DesignTimeMvxLanguageBinder, so views can render without injected services or live devices. Each
 * subclass overrides TextSource, and some also override flags or services so that state-dependent
 * parts of the layout become visible.
 */
using System.Linq;
using MvvmCross.Localization;
using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.Core.Model;
using BrinoLin.Model.Services;



namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Has no members; it only gives the designer a type it can construct.
/// </summary>
public class ErgoDataControlDesign
{
    public ErgoDataControlDesign()
    {

    }
}


public class FreiesTrainingWindowViewModelDesign : FreiesTrainingWindowViewModel
{
    public FreiesTrainingWindowViewModelDesign()
    {
        // Fixed sample readings, so the value fields show numbers instead of being empty.
        ErgoData = new ErgometerData()
        {
            Pulse = 105,
            Cadence = 88,
            Power = 120
        };
        HeaderFontSize = 50;
        AntInterfaceConfigured = true;
    }
    /// <summary>
    /// Forced to true so the connected-stick parts of the layout render.
    /// </summary>
    public override bool AntInterfaceConnected => true;

    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();
}



public class HomeViewModelDesign : HomeViewModel
{
    public HomeViewModelDesign()
    {

    }
    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();
}

public class PreferencesViewModelDesign : PreferencesViewModel
{
    public PreferencesViewModelDesign()
    { 

    } 
    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();


    public override ImageService ImageService => new ImageService();

}

public class SplashScreenViewModelDesign : SplashScreenViewModel
{
    public SplashScreenViewModelDesign()
    {
        DatabaseVersion = "x.x.x.x";
        DatabasePath = @"C:\temp\BrinoLin.db";
        // Puts a sample error text in the status area and shows the retry-migration control.
        SetStatus("Es ist ein Fehler aufgetreten. Details stehen im Protokoll.", true);
        RetryMigrationVisible = true;
        ImageService = new ImageService();
    }

    override protected bool ConnectUserCommandEnabled => true;

    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();
}

public class TrainingDetailViewModelDesign : TrainingDetailViewModel
{
    public TrainingDetailViewModelDesign()
    {
        var tr = BrinoLin.Model.Training.GetDesignTimeTraining();
        Training = tr;

        // The plot control is built only to produce a chart model from the sample training; only
        // its Model is kept.
        var ed = new ErgometerDataPlotControl(Skin.Light,
            null, true, true, 1d, LiveMetrics.All);

        ed.ShowMetricTrainingData(tr, TrainingMetric.Power, TrainingXScale.Time, null);

        this.Model = ed.Model;

        // Sample statistic tiles with preformatted values, so no calculation runs at design time.
        Tiles = [
            new TrainingStatTile("Dauer", "0:40", "", ""),
            new TrainingStatTile("Ø Leistung", "110", "", ""),
            new TrainingStatTile("Ø Puls", "138", "", ""),
            new TrainingStatTile("Ø Geschwindigkeit", "27.3", "km/h", ""),
        ];
        BuildZonePie(180, Skin.Light);
    }

    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();
    public override IMvxLanguageBinder UsersTextSource
        => new DesignTimeMvxLanguageBinder();
}
public class TrainingSessionsViewModelDesign : TrainingSessionsViewModel
{
    public TrainingSessionsViewModelDesign()
    {
        // A fresh ImageService supplies the icon because no injected service exists at design
        // time.
        ContinueIcon = new ImageService().HeartGreenPlay;
    }

    public override IMvxLanguageBinder TextSource
        => new DesignTimeMvxLanguageBinder();
}
