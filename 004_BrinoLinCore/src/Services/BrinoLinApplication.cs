using System.IO;
using BrinoLin.Core.Skins;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;
using MvvmCross.ViewModels;

namespace BrinoLin.Core.Services;

/// <summary>
/// Die Sitzung der Anwendung: verbundene Datenbank, angemeldeter Benutzer, Skin und die
/// Merker für laufende Migration und laufendes freies Training.
/// </summary>
public class BrinoLinApplication : MvxNotifyPropertyChanged, IConnectedUserAccessor
{
    private User? connectedUser;
    private Skin skin;
    private bool connected;
    private string? status;
    private bool freiesTrainingRunning;

    public BrinoLinApplication(ImageService imageService, ILogger<BrinoLinApplication> logger)
    {
        ImageService = imageService;
        Logger = logger;
    }

    private ImageService ImageService { get; }
    private ILogger<BrinoLinApplication> Logger { get; }

    public IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

    public User? ConnectedUser
    {
        get => connectedUser;
        set => SetProperty(ref connectedUser, value);
    }

    public int? ConnectedUserId => ConnectedUser?.Id;

    /// <summary>
    /// Der Skin lädt die passenden Bilder des <see cref="ImageService"/>.
    /// </summary>
    public Skin Skin
    {
        get => skin;
        set
        {
            skin = value;
            ImageService.LoadSkin(value);
            RaisePropertyChanged(nameof(Skin));
        }
    }

    /// <summary>
    /// True, sobald <see cref="ConnectAsync"/> die Datenbank geöffnet hat.
    /// </summary>
    public bool Connected
    {
        get => connected;
        private set => SetProperty(ref connected, value);
    }

    /// <summary>
    /// Der Stand der Verbindung: "Verbinde zu:", "Verbunden mit:" oder "Datenbank nicht gefunden:"
    /// mit dem Pfad.
    /// </summary>
    public string? Status
    {
        get => status;
        private set
        {
            SetProperty(ref status, value);
            Logger.LogInformation("{Status}", value);
        }
    }

    /// <summary>
    /// Öffnet die Datenbank unter path. Eine fehlende Datei gibt false; ein Benutzer, der zu einer
    /// anderen Datenbank gehörte, wird abgemeldet.
    /// </summary>
    public async Task<bool> ConnectAsync(string path)
    {
        Connected = false;
        ConnectedUser = null;
        if (!File.Exists(path))
        {
            Status = TextSource.GetText("DatabaseNotFound") + " " + path;
            return false;
        }

        Status = TextSource.GetText("ConnectingToDatabase") + " " + path;
        await using (var context = new EcContext(path))
        {
            Connected = await context.Database.CanConnectAsync();
        }
        if (Connected)
            Status = TextSource.GetText("ConnectedToDatabase") + " " + path;
        return Connected;
    }

    /// <summary>
    /// Solange eine Migration läuft, darf das Hauptfenster nicht geschlossen werden.
    /// </summary>
    public bool MigrationRunning { get; set; }

    public bool FreiesTrainingRunning
    {
        get => freiesTrainingRunning;
        set
        {
            if (freiesTrainingRunning == value) return;
            freiesTrainingRunning = value;
            FreiesTrainingRunningChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? FreiesTrainingRunningChanged;

    /// <summary>
    /// Wird nach dem Speichern eines Trainings ausgelöst, damit offene Seiten neu laden.
    /// </summary>
    public event EventHandler? TrainingSaved;

    public void NotifyTrainingSaved() => TrainingSaved?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Fragt vor dem Schließen nach ungesicherten Änderungen; die Shell setzt sich hier ein.
    /// </summary>
    public IUnsavedChangesGuard? UnsavedChangesGuard { get; set; }
}
