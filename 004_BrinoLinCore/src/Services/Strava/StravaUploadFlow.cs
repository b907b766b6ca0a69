using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;

namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Upload-Ablauf: Einzel-Upload (Detail-Ansicht), Serien-Upload aus der Liste und der
/// automatische Upload beim Stop einer Fahrt. Übersetzt die typisierten Fehler aus
/// <see cref="StravaClient"/> in Dialog-Texte und speichert jede erfolgreiche Hochladung sofort.
/// </summary>
public class StravaUploadFlow
{
    public StravaUploadFlow(StravaClient strava, IDialogService dialogService, ILogger<StravaUploadFlow> logger)
    {
        Strava = strava;
        DialogService = dialogService;
        Logger = logger;
    }

    private StravaClient Strava { get; }

    /// <summary>
    /// Strava ist im Programm eingeschaltet.
    /// </summary>
    public bool IsEnabled => Strava.IsEnabled;

    private IDialogService DialogService { get; }
    private ILogger Logger { get; }

    public string ActivityUrl(long activityId) => $"{Strava.BaseUrl}/activities/{activityId}";

    /// <summary>
    /// Lädt alle <paramref name="trainings"/> nacheinander hoch. Ist ein Training schon zu Strava
    /// übertragen, wird zuerst gefragt ob nochmal hochgeladen werden soll; ohne Zustimmung werden
    /// nur die noch nicht übertragenen Trainings hochgeladen. Jedes erfolgreich übertragene Training
    /// wird sofort über <paramref name="saveChanges"/> gespeichert.
    /// Gibt <c>true</c> zurück wenn mindestens ein Training übertragen wurde.
    /// </summary>
    public async Task<bool> UploadAsync(IReadOnlyList<Training> trainings, Action saveChanges, IMvxLanguageBinder text)
    {
        // An empty list or a disabled integration returns false without any dialog; only the
        // missing connection below is reported to the user.
        if (trainings.Count == 0 || !IsEnabled)
            return false;

        if (!Strava.IsConfigured || !Strava.IsConnected)
        {
            DialogService.Info(text.GetText("StravaNotConnected"));
            return false;
        }

        // Uploads run in start order, oldest ride first.
        var queue = trainings.OrderBy(t => t.Start).ToList();
        // Counted before any filtering so the question can show how many of the full selection
        // were already uploaded.
        var alreadyUploaded = queue.Count(t => t.StravaActivityId != null);
        if (alreadyUploaded > 0)
        {
            if (!DialogService.YesNoDialog(text.GetText("StravaUploadTitle"),
                    text.GetText("StravaReuploadQuestion", alreadyUploaded, queue.Count)))
            {
                // Declining keeps only the rides not yet uploaded; if none remain, nothing is
                // shown and false is returned.
                queue.RemoveAll(t => t.StravaActivityId != null);
                if (queue.Count == 0)
                    return false;
            }
        }

        var uploaded = 0;
        string? failure = null;

        try
        {
            using var progress = DialogService.BeginProgress(text.GetText("StravaUploadTitle"),
                text.GetText("StravaProgressFormat"), queue.Count);
            foreach (var training in queue)
            {
                // Progress shows the position of the ride about to be uploaded (1-based), so the
                // third of five reports 3.
                await progress.ReportAsync(uploaded + 1);
                // Cancellation is checked only between rides; a running upload gets the token
                // itself.
                if (progress.CancellationToken.IsCancellationRequested)
                    break;
                try
                {
                    await Strava.UploadTrainingAsync(training, progress.CancellationToken);
                    // Saved right after each success so a later failure or cancel does not lose
                    // the stored activity id of earlier rides.
                    saveChanges();
                    uploaded++;
                }
                catch (StravaException ex)
                {
                    Logger.LogWarning(ex, "Strava-Upload von Training {TrainingId} fehlgeschlagen ({Kind})",
                        training.Id, ex.Kind);
                    failure = Describe(ex, text);
                    // The first typed failure stops the batch; remaining rides are not attempted.
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Strava-Upload fehlgeschlagen");
            failure = text.GetText("StravaUnexpectedError", ex.Message);
        }

        // On failure the partial count is prefixed only if something was uploaded, e.g. 2 of 5,
        // then the error text.
        var message = failure != null
            ? (uploaded > 0 ? text.GetText("StravaUploadPartial", uploaded, queue.Count) + "\n\n" : "") + failure
            : (uploaded == 1 && queue.Count == 1
                ? text.GetText("StravaUploadSuccessful")
                : text.GetText("StravaUploadMultipleSuccessful", uploaded, queue.Count));
        DialogService.Info(message);
        return uploaded > 0;
    }

    /// <summary>Automatischer Upload aktiv (Einstellung an und OAuth eingerichtet).</summary>
    public bool IsAutoUploadActive => IsEnabled && Strava.IsAutoUploadEnabled
                                              && Strava.IsConfigured && Strava.IsConnected;

    /// <summary>
    /// Automatischer Upload beim Stop einer Fahrt: ohne Rückfrage; Fehler werden protokolliert
    /// und per Dialog gemeldet. Bereits übertragene Trainings und Trainings ohne Messpunkte
    /// bleiben unangetastet.
    /// </summary>
    public async Task<bool> AutoUploadAsync(Training? training, Action saveChanges, IMvxLanguageBinder text)
    {
        // Rides that already have an activity id or have no measuring points are skipped silently.
        if (!IsAutoUploadActive || training == null || training.StravaActivityId != null
            || training.TrainingPoints is not { Count: > 0 })
            return false;
        try
        {
            // No cancellation here: the automatic upload runs to completion or to an error.
            await Strava.UploadTrainingAsync(training, CancellationToken.None);
            saveChanges();
            Logger.LogInformation("Training {TrainingId} automatisch zu Strava hochgeladen (Aktivität {ActivityId})",
                training.Id, training.StravaActivityId);
            return true;
        }
        catch (StravaException ex)
        {
            Logger.LogWarning(ex, "Automatischer Strava-Upload von Training {TrainingId} fehlgeschlagen ({Kind})",
                training.Id, ex.Kind);
            DialogService.Info(text.GetText("StravaAutoUploadFailed", Describe(ex, text)));
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Automatischer Strava-Upload von Training {TrainingId} fehlgeschlagen", training.Id);
            DialogService.Info(text.GetText("StravaAutoUploadFailed", ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Only network and rejection texts carry the exception message; unknown kinds fall to the
    /// rejection text.
    /// </summary>
    public static string Describe(StravaException ex, IMvxLanguageBinder text) => ex.Kind switch
    {
        StravaErrorKind.NotConfigured or StravaErrorKind.NotConnected =>
            text.GetText("StravaNotConnected"),
        StravaErrorKind.Denied => text.GetText("StravaDenied"),
        StravaErrorKind.Unauthorized => text.GetText("StravaUnauthorized"),
        StravaErrorKind.RateLimited => text.GetText("StravaRateLimited"),
        StravaErrorKind.Timeout => text.GetText("StravaTimeout"),
        StravaErrorKind.Network => text.GetText("StravaNetwork", ex.Message),
        _ => text.GetText("StravaRejected", ex.Message),
    };
}
