/*
 * Tests ActivityImportService.ImportFile, which turns GPX, TCX, FIT and Apple Health exports (XML
 * or zipped) into entries with distance, duration, heart rate, elevation gain and sample count.
 * xUnit creates a new instance for each test, so each test writes its files into its own temp
 * directory, and Dispose deletes that directory recursively. FIT inputs are built with the
 * Dynastream SDK's Encode. The last tests check which exception each unusable input raises.
 */
using System.IO.Compression;
using Dynastream.Fit;
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Import;

namespace Lauftagebuch.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lauftagebuch").FullName;
    private readonly ActivityImportService _service = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds one track point at a fixed longitude with elevation, time, heart rate and cadence
    /// extensions.
    /// </summary>
    private static string Point(double lat, string time, int hr, int ele) =>
        $"<trkpt lat=\"{lat}\" lon=\"11\"><ele>{ele}</ele><time>{time}</time><extensions><hr>{hr}</hr><cad>86</cad></extensions></trkpt>";

    [Fact]
    public void Gpx_track_gives_distance_time_and_heart_rate()
    {
        var path = Write("run.gpx", "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><name>Morgenlauf</name><trkseg>" +
            Point(48.000, "2024-05-01T06:00:00Z", 140, 100) + Point(48.009, "2024-05-01T06:05:00Z", 150, 110) +
            Point(48.018, "2024-05-01T06:10:00Z", 160, 105) + "</trkseg></trk></gpx>");

        var entry = Assert.Single(_service.ImportFile(path).Entries);

        // 0.018 degrees of latitude are 2.0015 km.
        Assert.Equal(2.0015, entry.DistanceKilometers, 3);
        Assert.Equal(TimeSpan.FromMinutes(10), entry.Duration);
        // The average (140 + 150 + 160) / 3 is 150, and the maximum is 160. Gain counts only the
        // rise from 100 to 110, since the drop to 105 does not reduce it. There are three samples.
        Assert.Equal((150, 160, 10, 3), (entry.AverageHeartRate, entry.MaximumHeartRate, entry.ElevationGainMeters, entry.SampleCount));
        // The track name becomes the entry's notes.
        Assert.Equal((ActivitySource.Gpx, "Morgenlauf"), (entry.Source, entry.Notes));
    }

    private static string Lap(int seconds, int meters, int average, int maximum) =>
        $"<Lap><TotalTimeSeconds>{seconds}</TotalTimeSeconds><DistanceMeters>{meters}</DistanceMeters>" +
        $"<AverageHeartRateBpm><Value>{average}</Value></AverageHeartRateBpm><MaximumHeartRateBpm><Value>{maximum}</Value></MaximumHeartRateBpm></Lap>";

    [Fact]
    public void Tcx_with_two_laps_sums_them_and_weighs_heart_rate_by_lap_time()
    {
        // The Biking activity yields no entry; only the Running activity is imported.
        var path = Write("run.tcx", "<TrainingCenterDatabase xmlns=\"http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2\"><Activities>" +
            "<Activity Sport=\"Running\"><Id>2024-05-02T06:00:00Z</Id>" + Lap(300, 1000, 140, 150) + Lap(600, 2000, 160, 175) +
            "</Activity><Activity Sport=\"Biking\"><Id>2024-05-03T06:00:00Z</Id>" + Lap(600, 9000, 120, 130) + "</Activity></Activities></TrainingCenterDatabase>");

        var entry = Assert.Single(_service.ImportFile(path).Entries);

        // 1000 m + 2000 m gives 3.0 km, and 300 s + 600 s gives 15 minutes.
        Assert.Equal(3.0, entry.DistanceKilometers);
        Assert.Equal(TimeSpan.FromMinutes(15), entry.Duration);
        // (140 * 300 + 160 * 600) / 900 = 153.3; the maximum is the second lap's.
        Assert.Equal((153, 175), (entry.AverageHeartRate, entry.MaximumHeartRate));
        Assert.Equal(ActivitySource.Tcx, entry.Source);
    }

    [Fact]
    public void Fit_activity_written_through_encode_imports_its_session()
    {
        var start = new System.DateTime(2024, 5, 6, 6, 0, 0, DateTimeKind.Utc);
        var mesgs = new List<Mesg>();
        // Writes 26 records, one per minute. Distance grows 200 m per minute and heart rate 1 per
        // minute. Altitude climbs 2 m per minute for the first 10 minutes and then stays flat,
        // which gives a gain of 20 m.
        for (var minute = 0; minute <= 25; minute++)
        {
            var record = new RecordMesg();
            record.SetTimestamp(new Dynastream.Fit.DateTime(start.AddMinutes(minute)));
            record.SetDistance(minute * 200f);
            record.SetHeartRate((byte)(140 + minute));
            record.SetAltitude(500 + Math.Min(minute, 10) * 2f);
            mesgs.Add(record);
        }

        // The session's totals, 5000 m and 1500 s, and its average heart rate of 152 take
        // precedence over values from the records.
        var session = new SessionMesg();
        session.SetStartTime(new Dynastream.Fit.DateTime(start));
        session.SetTimestamp(new Dynastream.Fit.DateTime(start.AddMinutes(25)));
        session.SetSport(Sport.Running);
        session.SetTotalTimerTime(1500);
        session.SetTotalDistance(5000);
        session.SetAvgHeartRate(152);
        mesgs.Add(session);
        var path = Path.Combine(_dir, "run.fit");
        using (var stream = System.IO.File.Create(path))
        {
            // Encode writes the file header when opened and finishes the file on Close.
            var encode = new Encode(ProtocolVersion.V20);
            encode.Open(stream);
            encode.Write(mesgs);
            encode.Close();
        }

        var entry = Assert.Single(_service.ImportFile(path).Entries);

        Assert.Equal(5.0, entry.DistanceKilometers);
        Assert.Equal(TimeSpan.FromMinutes(25), entry.Duration);
        // The session has no maximum, so the records' maximum (140 + 25) stands in.
        Assert.Equal((152, 165, 20, 26), (entry.AverageHeartRate, entry.MaximumHeartRate, entry.ElevationGainMeters, entry.SampleCount));
        Assert.Equal((ActivitySource.GarminFit, ActivityDiscipline.Running), (entry.Source, entry.Discipline));
        Assert.Equal(new DateTimeOffset(start), entry.StartTime);
    }

    /// <summary>
    /// The DOCTYPE with an internal subset requires the importer to accept DTDs. The two heart-rate
    /// records at 07:10 and 07:20 on 4 May fall inside the walking workout.
    /// </summary>
    private const string AppleExport = """
        <?xml version="1.0" encoding="UTF-8"?>
        <!DOCTYPE HealthData [
        <!ELEMENT HealthData (ExportDate,Me,(Record|Workout)*)>
        ]>
        <HealthData locale="de_DE">
         <Record type="HKQuantityTypeIdentifierHeartRate" unit="count/min" startDate="2024-05-04 07:10:00 +0200" value="120"/>
         <Record type="HKQuantityTypeIdentifierHeartRate" unit="count/min" startDate="2024-05-04 07:20:00 +0200" value="130"/>
         <Workout workoutActivityType="HKWorkoutActivityTypeRunning" duration="30" durationUnit="min" totalDistance="5.2" totalDistanceUnit="km" startDate="2024-05-03 07:00:00 +0200" endDate="2024-05-03 07:30:00 +0200">
          <MetadataEntry key="HKElevationAscended" value="4520 cm"/>
          <WorkoutStatistics type="HKQuantityTypeIdentifierHeartRate" average="148.6" maximum="171" unit="count/min"/>
         </Workout>
         <Workout workoutActivityType="HKWorkoutActivityTypeWalking" duration="40" durationUnit="min" startDate="2024-05-04 07:00:00 +0200" endDate="2024-05-04 07:40:00 +0200">
          <WorkoutStatistics type="HKQuantityTypeIdentifierDistanceWalkingRunning" sum="3.1" unit="km"/>
         </Workout>
         <Workout workoutActivityType="HKWorkoutActivityTypeYoga" duration="20" durationUnit="min" startDate="2024-05-05 07:00:00 +0200" endDate="2024-05-05 07:20:00 +0200"/>
        </HealthData>
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Apple_health_export_imports_its_workouts_from_xml_or_zip(bool zipped)
    {
        var path = Write("export.xml", AppleExport);
        if (zipped)
        {
            // The archive is disposed at the end of the if block, so the zip is complete before
            // ImportFile reads it. The entry sits in a subfolder of the archive.
            using var archive = ZipFile.Open(Path.Combine(_dir, "export.zip"), ZipArchiveMode.Create);
            archive.CreateEntryFromFile(path, "apple_health_export/export.xml");
            path = Path.Combine(_dir, "export.zip");
        }

        var result = _service.ImportFile(path);

        // The yoga workout is not imported, leaving the run and the walk.
        Assert.Equal(2, result.Entries.Count);
        var (run, walk) = (result.Entries[0], result.Entries[1]);
        // The average 148.6 becomes 149, and 4520 cm becomes 45 m of elevation gain.
        Assert.Equal((5.2, 30.0, 149, 171, 45), (run.DistanceKilometers, run.Duration.TotalMinutes, run.AverageHeartRate, run.MaximumHeartRate, run.ElevationGainMeters));
        // Without statistics, heart rate comes from the records within the workout.
        Assert.Equal((3.1, ActivityDiscipline.Walking, 125, 130, 2), (walk.DistanceKilometers, walk.Discipline, walk.AverageHeartRate, walk.MaximumHeartRate, walk.SampleCount));
        Assert.Single(result.Warnings);
    }

    [Theory]
    [InlineData("run.csv", "a;b", typeof(NotSupportedException))]
    [InlineData("run", "", typeof(NotSupportedException))]
    [InlineData("run.fit", "", typeof(InvalidDataException))]
    [InlineData("other.xml", "<kml/>", typeof(InvalidDataException))]
    [InlineData("one.gpx", "<gpx><trk><trkseg><trkpt lat=\"1\" lon=\"1\"><time>2024-05-01T06:00:00Z</time></trkpt></trkseg></trk></gpx>", typeof(InvalidDataException))]
    public void Unusable_files_are_refused(string name, string text, Type exception)
    {
        Assert.Throws(exception, () => _service.ImportFile(Write(name, text)));
    }

    [Fact]
    public void Missing_path_or_damaged_fit_file_is_refused()
    {
        // A blank path is rejected as an argument, and a path to a file that does not exist raises
        // FileNotFoundException.
        Assert.Throws<ArgumentException>(() => _service.ImportFile(" "));
        Assert.Throws<FileNotFoundException>(() => _service.ImportFile(Path.Combine(_dir, "missing.gpx")));

        var path = Path.Combine(_dir, "damaged.fit");
        using (var stream = System.IO.File.Create(path))
        {
            var encode = new Encode(ProtocolVersion.V20);
            encode.Open(stream);
            encode.Write([new SessionMesg()]);
            encode.Close();
        }

        var bytes = System.IO.File.ReadAllBytes(path);
        // Flips the last data byte in front of the FIT file's two-byte trailing CRC, so the stored
        // checksum no longer matches and the file is refused as invalid.
        bytes[^3] ^= 0xFF;
        System.IO.File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => _service.ImportFile(path));
    }
}
