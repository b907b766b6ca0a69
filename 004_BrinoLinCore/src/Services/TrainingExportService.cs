/*
 * Turns a Training into export files: HRM text, a per-second CSV, a summary CSV over many
 * trainings, TCX XML and FIT binary. Points first pass through ExportPoints, which sorts them by
 * time and keeps one per timestamp. TCX writes those points directly, while HRM, the single CSV
 * and FIT write the whole-second points from TrainingPointInterpolation.ToWholeSeconds. Positions
 * are written only for topographic trainings, through GetLatLon. Each export builds and writes its
 * whole file in one call, replacing any existing file, and the methods share no state.
 */
using System.Globalization;
using System.Xml.Linq;
using Dynastream.Fit;
using BrinoLin.Model;
using BrinoLin.Selections;

namespace BrinoLin.Core.Services;

// Export einer Trainingsdatei als HRM, CSV, TCX oder FIT.
//
// TCX schreibt je aufgezeichnetem Punkt einen Trackpoint (HF und Tritt je Punkt, die Leistung im
// ActivityExtension-TPX). Lat/Lon werden nur bei topographischen Trainings geschrieben.
//
// FIT schreibt sekundengenaue Punkte (siehe TrainingPointInterpolation.ToWholeSeconds) sowie
// Lap-/Session-/Activity-Messages und die FileId.
public static class TrainingExportService
{
    /// <summary>
    /// Tries "base.ext", then "base (2).ext", "base (3).ext" and so on, where base is "Training"
    /// plus the start as yyyyMMdd_HHmm, and returns the first name isTaken rejects. If base.ext and
    /// base (2).ext are taken, the result is base (3).ext. Two trainings starting in the same
    /// minute share a base name.
    /// </summary>
    public static string CreateUniqueFileName(System.DateTime start, string extension, Func<string, bool> isTaken)
    {
        var baseName = $"Training{start:yyyyMMdd_HHmm}";
        var candidate = $"{baseName}.{extension}";
        // Starts at 2 because the unsuffixed name already counts as the first copy.
        var suffix = 2;

        while (isTaken(candidate))
        {
            candidate = $"{baseName} ({suffix}).{extension}";
            suffix++;
        }

        return candidate;
    }

    // Duplikate bei gleicher Zeit entfernen (mehrere TrainingPoints gleicher Zeit sollen nur
    // einmal geschrieben/encodiert werden).
    private static IEnumerable<TrainingPoint> ExportPoints(Training training)
    {
        // OrderBy is stable and GroupBy keeps first-occurrence order, so the result stays sorted
        // by time, and among points with equal Time the earliest in the list wins.
        return training.TrainingPoints
            .OrderBy(x => x.Time)
            .GroupBy(x => x.Time)
            .Select(g => g.First());
    }

    // Interpolierte Sekundenpunkte; Grundlage für CSV, HRM und FIT.
    private static IEnumerable<TrainingPoint> WholeSecondPoints(Training training)
    {
        // The input handed to the interpolation is sorted and free of duplicate times.
        return TrainingPointInterpolation.ToWholeSeconds(ExportPoints(training).ToList());
    }

    private static System.DateTime PointTime(Training training, TrainingPoint point)
    {
        // Time is in seconds; there are 10,000,000 ticks per second, so Time 12.5 gives
        // 125,000,000 ticks and the point lies 12.5 s after Start.
        return training.Start.AddTicks((long)Math.Round(point.Time * 10000000m));
    }

    private static string ToTcxTime(System.DateTime localTime)
    {
        // Converts to UTC and adds "Z"; a DateTime of unspecified kind is treated as local by
        // ToUniversalTime. Whole seconds only, used for the lap StartTime and the activity Id.
        return localTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    private static string ToTcxPointTime(System.DateTime localTime)
    {
        // Same as ToTcxTime but with milliseconds, so fractional point times survive in the TCX
        // trackpoints.
        return localTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null Profile gives false through the null-conditional access.
    /// </summary>
    internal static bool IsTopographic(Training training)
        => training.Profile?.ProfileType == ProfileType.Topographic;

    // Trackpoint-Position für GPS-Formate. Nicht topographische Trainings liefern 0/0.
    private static (decimal Lat, decimal Lon) GetLatLon(Training training, TrainingPoint point)
    {
        if (!IsTopographic(training))
        {
            // The 0/0 result is never written, since TCX and FIT add positions only when the
            // training is topographic.
            return (decimal.Zero, decimal.Zero);
        }

        // Erste Priorität: die am TrainingPoint gespeicherten Koordinaten. Fehlen diese, wird die
        // Position aus dem Profil (StartOffsetMeters + gefahrene Distanz) bestimmt.
        if (point.Latitude.HasValue && point.Longitude.HasValue)
        {
            return (point.Latitude.Value, point.Longitude.Value);
        }

        // The profile is queried at start offset plus driven distance, with missing values as 0:
        // offset 500 and distance 1200 give position 1700.
        return training.Profile.GetLatLonFromPosition((training.StartOffsetMeters ?? decimal.Zero) + (point.Distance ?? decimal.Zero));
    }

    public static void ExportHrm(string filename, Training training)
    {
        using (StreamWriter sw = new StreamWriter(filename, false))
        {
            // The [Params] values are fixed constants except Date, StartTime and Length;
            // Interval=1 matches the one-second spacing of the points written under [HRData].
            sw.WriteLine("[Params]");
            sw.WriteLine("Version=107");
            sw.WriteLine("Monitor=22");
            sw.WriteLine("SMode=11110000");
            sw.WriteLine("Date={0}", training.Start.ToString("yyyyMMdd"));
            sw.WriteLine("StartTime={0}.0", training.Start.ToString(@"HH\:mm\:ss"));
            sw.WriteLine("Length={0}.0", training.DurationAsTimeSpan.ToString(@"hh\:mm\:ss"));
            sw.WriteLine("Interval=1");
            sw.WriteLine("Upper1=0");
            sw.WriteLine("Lower1=0");
            sw.WriteLine("Upper2=0");
            sw.WriteLine("Lower2=0");
            sw.WriteLine("Upper3=0");
            sw.WriteLine("Lower3=0");
            sw.WriteLine("Timer1=0:00:00.0");
            sw.WriteLine("Timer2=0:00:00.0");
            sw.WriteLine("Timer3=0:00:00.0");
            sw.WriteLine("ActiveLimit=0");
            sw.WriteLine("MaxHR=0");
            sw.WriteLine("RestHR=0");
            sw.WriteLine("StartDelay=0");
            sw.WriteLine("V02max=0");
            sw.WriteLine("Weight=0");
            sw.WriteLine("");
            sw.WriteLine("[Note]");
            sw.WriteLine("");
            sw.WriteLine("[HRZones]");
            sw.WriteLine("");
            sw.WriteLine("[Trip]");
            // DistanceDriven is in metres (TCX writes it as DistanceMeters), so dividing by 100
            // gives hundreds of metres: 12345 m is written as 123.
            sw.WriteLine((training.DistanceDriven / 100).ToString("#0"));
            // A missing ascent is written as 0.
            string heightDrivenAscending = training.HeightDrivenAscending.HasValue ? training.HeightDrivenAscending.Value.ToString("#0") : "0";
            sw.WriteLine(heightDrivenAscending);
            sw.WriteLine(training.Duration.ToString("#0"));
            sw.WriteLine("0");
            sw.WriteLine("0");
            sw.WriteLine((training.AverageSpeedKmH * 128).ToString("#0"));
            sw.WriteLine("0");
            sw.WriteLine("0");
            sw.WriteLine("");
            sw.WriteLine("[HRData]");

            // Holds the previous whole-second point so speed can be derived from the distance
            // difference.
            TrainingPoint lastExportPoint = null;

            foreach (TrainingPoint p in WholeSecondPoints(training))
            {
                int velocity = 0;

                // The first row has no predecessor and gets speed 0.
                if (lastExportPoint != null)
                {
                    // Missing distances count as 0.
                    decimal deltaDistance = p.Distance.GetValueOrDefault() - lastExportPoint.Distance.GetValueOrDefault();
                    decimal deltaTime = p.Time - lastExportPoint.Time;

                    // Guards the division; with whole-second points deltaTime is normally 1.
                    if (deltaTime > 0)
                    {
                        // m/s times 3.6 is km/h, and times 10 more gives tenths of km/h, hence 36:
                        // 8.5 m in 1 s becomes 306.
                        velocity = (int)Math.Round((deltaDistance / deltaTime) * 36);
                    }
                }

                lastExportPoint = p;

                // Elevation is rounded to whole metres.
                var altitude = (int)Math.Round(p.Elevation);
                // Row columns, tab-separated: pulse, speed, cadence, altitude, power.
                var line = p.ActualPulse.ToString();
                line += "\t" + velocity.ToString();
                line += "\t" + p.Cadence.ToString();
                line += "\t" + altitude.ToString();
                line += "\t" + p.ActualPower.ToString();
                sw.WriteLine(line);
            }
        }
    }

    public static void ExportCsvSingle(string filename, Training training)
    {
        using (StreamWriter sw = new StreamWriter(filename, false))
        {
            sw.WriteLine("Sekunden;Puls;Trittfrequenz;Leistung");

            foreach (TrainingPoint p in WholeSecondPoints(training))
            {
                // The cast truncates Time toward zero; fields are separated by semicolons to match
                // the header.
                sw.WriteLine($"{(int)p.Time};{p.ActualPulse};{p.Cadence};{p.ActualPower}");
            }
        }
    }

    public static void ExportCsvAll(string filename, IEnumerable<Training> trainings)
    {
        using (StreamWriter sw = new StreamWriter(filename, false))
        {
            // The column order here must match the order of values in the array below.
            sw.WriteLine("Datum;Ende;Dauer;Distanz [km];Puls (DS);Trittfr. (DS);Leistung (DS);Geschw. [km/h] (DS);Kalorien [kcal];Fitnessnote;Puls (max.);Trittfr. (max.);Leistung (max.);Beschreibung;Höhe total;Anstieg;Abfahrt");

            foreach (Training training in trainings)
            {
                string delimiter = ";";

                object[] time = { training.Start, training.End, training.DurationAsTimeSpan, training.DistanceDrivenKm,
                                        training.AveragePulse, training.AverageFrequency, training.AveragePower, training.AverageSpeedKmH, training.Calories, training.FitnessNote,
                                        training.MaxPulse, training.MaxFrequency, training.MaxPower, training.Description, training.HeightDrivenTotal, training.HeightDrivenAscending, training.HeightDrivenDescending };
                // string.Join calls ToString on each value under the current culture, and null
                // values become empty fields, so absent heights leave blank columns.
                var line = string.Join(delimiter, time);
                sw.WriteLine(line);
            }
        }
    }

    // TCX-Layout: Track im Lap, Trackpoints mit HeartRateBpm/Cadence/ActivityExtension-TPX,
    // Trackpoint-Position nur bei topographischen Trainings.
    public static void ExportTcx(string filename, Training training)
    {
        // Read once so every trackpoint uses the same decision as the Position check below.
        bool topographic = IsTopographic(training);
        XNamespace ns = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2";
        XNamespace ax = "http://www.garmin.com/xmlschemas/ActivityExtension/v2";

        var track = new XElement(ns + "Track");
        // TCX writes the recorded points without interpolation, one trackpoint per distinct time.
        foreach (TrainingPoint point in ExportPoints(training))
        {
            (decimal lat, decimal lon) = GetLatLon(training, point);
            // Passing null content to an XElement adds nothing, so non-topographic trackpoints
            // have no Position element at all.
            XElement position = topographic
                ? new XElement(ns + "Position",
                    new XElement(ns + "LatitudeDegrees", lat.ToString(CultureInfo.InvariantCulture)),
                    new XElement(ns + "LongitudeDegrees", lon.ToString(CultureInfo.InvariantCulture)))
                : null;

            var trackpoint = new XElement(ns + "Trackpoint",
                new XElement(ns + "Time", ToTcxPointTime(PointTime(training, point))),
                position,
                new XElement(ns + "AltitudeMeters", point.Elevation.ToString(CultureInfo.InvariantCulture)),
                new XElement(ns + "DistanceMeters", (point.Distance ?? 0m).ToString(CultureInfo.InvariantCulture)),
                new XElement(ns + "HeartRateBpm",
                    new XElement(ns + "Value", point.ActualPulse)),
                new XElement(ns + "Cadence", point.Cadence),
                new XElement(ns + "Extensions",
                    new XElement(ax + "TPX",
                        new XElement(ax + "Speed", point.Speed.ToString(CultureInfo.InvariantCulture)),
                        new XElement(ax + "Watts", point.ActualPower))));
            track.Add(trackpoint);
        }

        var lap = new XElement(ns + "Lap",
            new XAttribute("StartTime", ToTcxTime(training.Start)),
            new XElement(ns + "TotalTimeSeconds", training.Duration.ToString(CultureInfo.InvariantCulture)),
            new XElement(ns + "DistanceMeters", training.DistanceDriven.ToString(CultureInfo.InvariantCulture)),
            new XElement(ns + "MaximumSpeed", ExportPoints(training).Select(p => p.Speed).DefaultIfEmpty(decimal.Zero).Max().ToString(CultureInfo.InvariantCulture)),
            new XElement(ns + "Calories", training.Calories),
            new XElement(ns + "AverageHeartRateBpm",
                new XElement(ns + "Value", (int)Math.Round(training.AveragePulse))),
            new XElement(ns + "MaximumHeartRateBpm",
                new XElement(ns + "Value", (int)Math.Round(training.MaxPulse))),
            new XElement(ns + "Intensity", "Active"),
            new XElement(ns + "TriggerMethod", "Manual"),
            track);

        XDocument document = new XDocument(
            new XElement(ns + "TrainingCenterDatabase",
                new XElement(ns + "Activities",
                    new XElement(ns + "Activity",
                        new XAttribute("Sport", "Biking"),
                        new XElement(ns + "Id", ToTcxTime(training.Start)),
                        lap,
                        new XElement(ns + "Notes", BuildTcxNotes(training))))));
        // Save replaces any existing file with the same name.
        document.Save(filename);
    }

    public static void ExportFit(string filename, Training training)
    {
        bool topographic = IsTopographic(training);

        // FIT-Zeitstempel werden aus der UTC-Zeit gebildet.
        Dynastream.Fit.DateTime start = new Dynastream.Fit.DateTime(training.Start.ToUniversalTime());
        // The end is the start plus Duration seconds, converted to UTC like the start.
        Dynastream.Fit.DateTime end = new Dynastream.Fit.DateTime(training.Start.AddSeconds((double)training.Duration).ToUniversalTime());
        float durationSeconds = (float)training.Duration;
        // The same maximum as in TCX, 0 when there are no points; shared by lap and session.
        float maxSpeed = (float)ExportPoints(training).Select(p => p.Speed).DefaultIfEmpty(decimal.Zero).Max();

        // The encoder writes messages in list order: FileId, timer start, records, timer stop,
        // lap, session, activity.
        List<Mesg> messages = new List<Mesg>();

        // FileId (type=Activity); SerialNumber aus den Ticks der Startzeit.
        FileIdMesg fileId = new FileIdMesg();
        fileId.SetType(Dynastream.Fit.File.Activity);
        fileId.SetManufacturer(Manufacturer.Development);
        fileId.SetProduct((ushort)0);
        // Casting the long tick count to uint keeps only its low 32 bits in the default unchecked
        // context.
        fileId.SetSerialNumber((uint)training.Start.ToUniversalTime().Ticks);
        fileId.SetTimeCreated(start);
        messages.Add(fileId);

        EventMesg timerStart = new EventMesg();
        timerStart.SetTimestamp(start);
        timerStart.SetEvent(Event.Timer);
        timerStart.SetEventType(EventType.Start);
        messages.Add(timerStart);

        // FIT records use the interpolated whole-second points, each with its own UTC timestamp.
        foreach (TrainingPoint rec in WholeSecondPoints(training))
        {
            var record = new RecordMesg();
            record.SetTimestamp(new Dynastream.Fit.DateTime(PointTime(training, rec).ToUniversalTime()));

            if (topographic)
            {
                (decimal recLat, decimal recLon) = GetLatLon(training, rec);
                record.SetPositionLat(ToSemicircles(recLat));
                record.SetPositionLong(ToSemicircles(recLon));
            }

            record.SetAltitude((float)rec.Elevation);
            record.SetDistance((float)(rec.Distance ?? 0m));
            record.SetSpeed((float)rec.Speed);
            // ToByte and ToUInt16 round and clamp, so a pulse of 300 is stored as 255 and a
            // negative value as 0.
            record.SetHeartRate(ToByte((decimal)rec.ActualPulse));
            record.SetCadence(ToByte((decimal)rec.Cadence));
            record.SetPower(ToUInt16((decimal)rec.ActualPower));
            messages.Add(record);
        }

        EventMesg timerStop = new EventMesg();
        timerStop.SetTimestamp(end);
        timerStop.SetEvent(Event.Timer);
        timerStop.SetEventType(EventType.StopAll);
        messages.Add(timerStop);

        // Topographisch: Generic, sonst IndoorCycling.
        Dynastream.Fit.SubSport subSport = topographic ? Dynastream.Fit.SubSport.Generic : Dynastream.Fit.SubSport.IndoorCycling;

        // LapMesg, SessionMesg und ActivityMesg beschreiben eine einzelne Fahrt mit einem Lap.
        LapMesg lap = new LapMesg();
        // Index 0 is the lap referenced by the session's FirstLapIndex 0 with NumLaps 1.
        lap.SetMessageIndex((ushort)0);
        lap.SetTimestamp(end);
        lap.SetEvent(Event.Lap);
        lap.SetEventType(EventType.Stop);
        lap.SetStartTime(start);
        lap.SetTotalElapsedTime((float)durationSeconds);
        lap.SetTotalTimerTime((float)durationSeconds);
        lap.SetTotalDistance((float)training.DistanceDriven);
        lap.SetTotalCalories(ToUInt16((decimal)training.Calories));
        lap.SetAvgSpeed((float)training.AverageSpeed);
        lap.SetMaxSpeed(maxSpeed);
        lap.SetAvgHeartRate(ToByte(training.AveragePulse));
        lap.SetMaxHeartRate(ToByte(training.MaxPulse));
        lap.SetAvgCadence(ToByte(training.AverageFrequency));
        lap.SetMaxCadence(ToByte(training.MaxFrequency));
        lap.SetAvgPower(ToUInt16(training.AveragePower));
        lap.SetMaxPower(ToUInt16(training.MaxPower));
        lap.SetLapTrigger(LapTrigger.SessionEnd);
        lap.SetSport(Dynastream.Fit.Sport.Cycling);
        lap.SetSubSport(subSport);
        messages.Add(lap);

        SessionMesg session = new SessionMesg();
        session.SetMessageIndex((ushort)0);
        session.SetTimestamp(end);
        session.SetEvent(Event.Session);
        session.SetEventType(EventType.Stop);
        session.SetStartTime(start);
        session.SetSport(Dynastream.Fit.Sport.Cycling);
        session.SetSubSport(subSport);
        session.SetTotalElapsedTime((float)durationSeconds);
        session.SetTotalTimerTime((float)durationSeconds);
        session.SetTotalDistance((float)training.DistanceDriven);
        session.SetTotalCalories(ToUInt16((decimal)training.Calories));
        session.SetAvgSpeed((float)training.AverageSpeed);
        session.SetMaxSpeed(maxSpeed);
        session.SetAvgHeartRate(ToByte(training.AveragePulse));
        session.SetMaxHeartRate(ToByte(training.MaxPulse));
        session.SetAvgCadence(ToByte(training.AverageFrequency));
        session.SetMaxCadence(ToByte(training.MaxFrequency));
        session.SetAvgPower(ToUInt16(training.AveragePower));
        session.SetMaxPower(ToUInt16(training.MaxPower));
        session.SetFirstLapIndex((ushort)0);
        session.SetNumLaps((ushort)1);
        messages.Add(session);

        ActivityMesg activityMesg = new ActivityMesg();
        activityMesg.SetTimestamp(end);
        activityMesg.SetTotalTimerTime((float)durationSeconds);
        activityMesg.SetNumSessions((ushort)1);
        activityMesg.SetType(Activity.Manual);
        activityMesg.SetEvent(Event.Activity);
        activityMesg.SetEventType(EventType.Stop);
        messages.Add(activityMesg);

        using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
        {
            // Close must follow Write to complete the file; the stream stays open until the using
            // block ends.
            Encode encoder = new Encode(ProtocolVersion.V20);
            encoder.Open(fs);
            encoder.Write(messages);
            encoder.Close();
        }
    }

    private static byte ToByte(decimal value)
    {
        // Math.Round on decimal rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4, before
        // clamping to 0..255.
        return (byte)Math.Clamp(Math.Round(value), 0m, 255m);
    }

    private static ushort ToUInt16(decimal value)
    {
        // Same rounding as ToByte, clamped to the range of an unsigned 16-bit value.
        return (ushort)Math.Clamp(Math.Round(value), 0m, 65535m);
    }

    private static int ToSemicircles(decimal degrees)
    {
        // Maps degrees so 180° spans 2^31 units: 90° becomes 1,073,741,824 and -45° becomes
        // -536,870,912.
        return (int)Math.Round((double)degrees * 2147483648.0 / 180.0);
    }

    // TCX-Notes: vorhandene Notiz des Trainings, gefolgt von den Pulswerten zur Aufzeichnungszeit.
    internal static string BuildTcxNotes(Training training)
    {
        // A missing pulse value leaves the text after "= " empty; present values use invariant
        // formatting.
        string autoNotes = $"MaxPulseAtRecording = {training.MaxPulseAtRecording?.ToString(CultureInfo.InvariantCulture)}; RestingPulseAtRecording = {training.RestingPulseAtRecording?.ToString(CultureInfo.InvariantCulture)}";

        // A note of only whitespace counts as absent, and a real note is trimmed and put on its
        // own line before the pulse values.
        if (!string.IsNullOrWhiteSpace(training.Notiz))
        {
            return training.Notiz.Trim() + "\n" + autoNotes;
        }

        return autoNotes;
    }
}
