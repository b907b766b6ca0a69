using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace BrinoLin.Core.Services;

/// <summary>
/// Rechnet <see cref="Training.TrainingLoad"/> und <see cref="Training.TrainingFocus"/> für
/// Trainings nach, bei denen noch keine Belastung gespeichert ist.
/// </summary>
public class TrainingLoadBackfillService
{
    private readonly EcContext _context;
    private readonly Prefs _prefs;
    private readonly ILogger<TrainingLoadBackfillService> _logger;

    public TrainingLoadBackfillService(EcContext context, Prefs prefs, ILogger<TrainingLoadBackfillService> logger)
    {
        _context = context;
        _prefs = prefs;
        _logger = logger;
    }

    /// <summary>
    /// Führt den Backfill einmalig aus und vermerkt das in den Einstellungen.
    /// </summary>
    public void RunIfNeeded()
    {
        // The flag is set only after Backfill returns, so if it throws, the whole run is repeated
        // at the next call.
        if (_prefs.TrainingLoadBackfillDone)
            return;
        Backfill();
        _prefs.TrainingLoadBackfillDone = true;
        _prefs.SaveChanges();
    }

    /// <summary>Neu-Berechnung aller noch nicht verarbeiteten Trainings. Gibt die Anzahl zurück.</summary>
    public int Backfill()
    {
        // Kandidaten ohne ihre Punkte laden - die Punkte je Training werden einzeln nachgeladen.
        List<(int Id, int User_id, int? MaxPulseAtRecording)> candidates = _context.Training
            .AsNoTracking()
            .Where(t => t.TrainingLoad == null)
            .OrderBy(t => t.Id)
            .Select(t => new { t.Id, t.User_id, t.MaxPulseAtRecording })
            .ToList().Select(t => (t.Id, t.User_id, t.MaxPulseAtRecording)).ToList();

        // Maximalpuls je Nutzer: MaxPulse, sonst der berechnete Wert.
        Dictionary<int, int?> maxPulseByUser = _context.User
            .AsNoTracking()
            .AsEnumerable()
            .ToDictionary(u => u.Id, u => u.MaxPulse ?? u.MaxPulseCalculated);

        // All results are computed before anything is written, so reading and writing are not
        // mixed.
        List<(int Id, decimal Load, TrainingFocus? Focus)> results = new List<(int Id, decimal Load, TrainingFocus? Focus)>();
        foreach (var candidate in candidates)
        {
            // The max pulse stored with the training wins over the user's current value, so later
            // changes to the user's max pulse do not alter old trainings.
            int? maxPulse = (candidate.MaxPulseAtRecording ?? maxPulseByUser.GetValueOrDefault(candidate.User_id));
            // Skipped trainings keep a null load and are picked up again by every later Backfill
            // call.
            if (maxPulse == null || maxPulse.Value <= 0)
                continue;

            // Nur Zeit und Puls laden - Analyze sortiert die Punkte selbst.
            List<TrainingPoint> points = _context.TrainingPoint
                .AsNoTracking()
                .Where(p => p.Training_id == candidate.Id)
                .Select(p => new TrainingPoint{Time = p.Time, ActualPulse = p.ActualPulse})
                .ToList();

            Training analyzedTraining = new Training {Id = candidate.Id, MaxPulseAtRecording = maxPulse, TrainingPoints = points};
            // No fallback is needed because the chosen max pulse is already set on the temporary
            // training.
            TrainingLoadCalculator.Update(analyzedTraining, null);
            // A null load (no time in any zone) is not written, so such trainings stay candidates.
            if (analyzedTraining.TrainingLoad != null)
                results.Add((candidate.Id, analyzedTraining.TrainingLoad.Value, analyzedTraining.TrainingFocus));
        }

        // Nur die berechneten Werte schreiben - die restlichen Felder bleiben durch
        // ExecuteUpdate unberührt (die Punkte werden gar nicht geladen).
        using (var tx = _context.Database.BeginTransaction())
        {
            foreach (var result in results)
            {
                // These values are copied into locals so the update expression captures the values
                // of this iteration.
                decimal load = result.Load;
                TrainingFocus? focus = result.Focus;
                _context.Training.Where(t => t.Id == result.Id).ExecuteUpdate(s =>
                    s.SetProperty(t => t.TrainingLoad, load).SetProperty(t => t.TrainingFocus, focus));
            }
            // All updates are committed together. An exception before this point leaves every
            // training unchanged.
            tx.Commit();
        }
        int count = results.Count;
        // The total also counts trainings that were skipped or gave no load.
        _logger.LogInformation("Belastung/Schwerpunkt-Backfill (#78): {Count} von {Total} Training(s) nachträglich berechnet.", count, candidates.Count);
        return count;
    }
}
