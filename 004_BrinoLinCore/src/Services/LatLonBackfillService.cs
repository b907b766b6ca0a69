using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace BrinoLin.Core.Services;

/// <summary>
/// Trägt bei Streckentrainings die Koordinaten der Trainingspunkte nach, die ohne
/// Latitude/Longitude gespeichert wurden; die Position folgt aus dem Profil
/// (StartOffsetMeters + gefahrene Distanz).
/// </summary>
public class LatLonBackfillService
{
    private readonly EcContext _context;
    private readonly Prefs _prefs;
    private readonly ILogger<LatLonBackfillService> _logger;

    public LatLonBackfillService(EcContext context, Prefs prefs, ILogger<LatLonBackfillService> logger)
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
        if (_prefs.LatLonBackfillDone)
            return;
        Backfill();
        _prefs.LatLonBackfillDone = true;
        _prefs.SaveChanges();
    }

    /// <summary>Ergänzt alle Punkte ohne Koordinaten. Gibt die Anzahl der Punkte zurück.</summary>
    public int Backfill()
    {
        List<Training> trainings = _context.Training
            .Include(t => t.Profile).ThenInclude(p => p.ProfilePoints)
            .Where(t => t.Profile_id != null && t.TrainingPoints.Any(p => p.Latitude == null || p.Longitude == null))
            .AsEnumerable()
            .Where(TrainingExportService.IsTopographic)
            .ToList();

        int count = 0;
        foreach (var training in trainings)
        {
            foreach (var point in training.TrainingPoints.Where(p => p.Latitude == null || p.Longitude == null))
            {
                var (lat, lon) = training.Profile.GetLatLonFromPosition(
                    (training.StartOffsetMeters ?? decimal.Zero) + (point.Distance ?? decimal.Zero));
                point.Latitude = Math.Round(lat, 6);
                point.Longitude = Math.Round(lon, 6);
                count++;
            }
        }
        // One SaveChanges writes all points in a single transaction.
        _context.SaveChanges();
        _logger.LogInformation("Koordinaten-Backfill: {Count} Trainingspunkt(e) in {Trainings} Training(s) ergänzt.", count, trainings.Count);
        return count;
    }
}
