/*
 * Tests importing workouts and GPX routes into profiles and exporting them again, on the profile
 * page and directly against WorkoutImporter and Profile.ImportFromGpx. On the page, files are
 * written to app.PathOf paths and chosen by queuing those paths in app.Dialogs.Files before each
 * import or export command. Warnings and refusals there appear as text in app.Dialogs.Shown. The
 * direct tests check the points each format yields, in minutes and height. They also check the
 * error messages for broken files, and the distances, heights and interpolation of a GPX route.
 */
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;

namespace BrinoLin.Core.Tests;

/// <summary>Workout and route import and export, through the profile page and the importers.</summary>
public class WorkoutRouteTests
{
    /// <summary>
    /// A ramp, a steady block, and two elements without a power target. The last two add warnings,
    /// and only FreeRide adds time.
    /// </summary>
    private const string Zwo = """
        <workout_file><name>Kurz</name><workout>
          <Warmup Duration="60" PowerLow="0.5" PowerHigh="0.7"/>
          <SteadyState Duration="120" Power="0.8"/>
          <FreeRide Duration="30"/>
          <Sprint/>
        </workout></workout_file>
        """;

    /// <summary>
    /// Three track points 0.001° of latitude apart, split over two segments, plus one waypoint near
    /// the last point.
    /// </summary>
    private const string Gpx = """
        <gpx xmlns="http://www.topografix.com/GPX/1/1" version="1.1">
          <wpt lat="50.0021" lon="8.0"><desc>Gipfel</desc></wpt>
          <trk><name>Runde</name>
            <trkseg><trkpt lat="50.000" lon="8.0"><ele>100</ele></trkpt><trkpt lat="50.001" lon="8.0"><ele>110</ele></trkpt></trkseg>
            <trkseg><trkpt lat="50.002" lon="8.0"><ele>130</ele></trkpt></trkseg>
          </trk>
        </gpx>
        """;

    [Fact]
    public async Task Workouts_and_routes_imported_and_exported_on_the_profile_page()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        var profiles = await Shell.ShowAsync<ProfileViewModel>(shell, shell.ShowProfilesCommand);
        File.WriteAllText(app.PathOf("kurz.zwo"), Zwo);
        File.WriteAllText(app.PathOf("runde.gpx"), Gpx);
        File.WriteAllText(app.PathOf("kaputt.erg"), "[COURSE DATA]\n0 100\n");

        app.Dialogs.Files.Enqueue(app.PathOf("kurz.zwo"));
        profiles.ImportWorkoutProfileCommand.Execute(null);
        Assert.Equal(("Kurz", true), (profiles.SelectedNode.Name, profiles.IsPowerRelative));
        // The shown message has one line for each warning: FreeRide and Sprint.
        Assert.Equal(2, app.Dialogs.Shown.Single().Split('\n').Length);
        app.Dialogs.Files.Enqueue(app.PathOf("kurz.fit"));
        profiles.ExportFitCommand.Execute(null);
        app.Dialogs.Files.Enqueue(app.PathOf("kurz.fit"));
        profiles.ImportWorkoutProfileCommand.Execute(null);
        // Re-importing the exported FIT file clashes with the name "Kurz" and gets the "(1)"
        // suffix.
        await Shell.UntilAsync(() => profiles.SelectedNode.Name == "Kurz (1)");
        // Positions are minutes. The 60-second ramp from 50 % to 70 % appears as two 30-second
        // halves at their means, 55 and 65. The steady 80 starts at minute 1, and the end point at
        // 3.5 adds the 120 s steady block and the 30 s free ride.
        Assert.Equal([(0m, 55m), (0.5m, 65m), (1m, 80m), (3.5m, 80m)], profiles.Points.Select(p => (p.Position, p.Height)));

        app.Dialogs.Files.Enqueue(app.PathOf("kaputt.erg"));
        profiles.ImportWorkoutProfileCommand.Execute(null);
        // The ERG file has no header line, so the import is refused and the message names the
        // header it expects.
        Assert.Contains("MINUTES PERCENT", app.Dialogs.Shown[^1]);

        app.Dialogs.Files.Enqueue(app.PathOf("runde.gpx"));
        profiles.ImportGpxProfileCommand.Execute(null);
        await Shell.UntilAsync(() => profiles.IsTopographicProfileSelected);
        // Ascent is (110 − 100) + (130 − 110) = 30 m. The length is 2 × 111.19 m, so the second
        // segment continues from the first. LengthDisplay × 1000 rounds to 222.
        Assert.Equal(("runde", 30d, 222d), (profiles.SelectedNode.Name, profiles.Ascent, Math.Round(profiles.LengthDisplay * 1000)));
        app.Dialogs.Files.Enqueue(app.PathOf("export.gpx"));
        profiles.ExportGpxCommand.Execute(null);
        var again = new Profile();
        // Exporting and re-importing must keep position, height, latitude and description point
        // for point.
        again.ImportFromGpx(app.PathOf("export.gpx"));
        Assert.Equal(profiles.SelectedNode.Profile.ProfilePoints.Select(p => (p.Position, p.Height, p.Latitude, p.Description)),
            again.ProfilePoints.Select(p => (p.Position, p.Height, p.Latitude, p.Description)));
    }

    [Theory]
    [InlineData("a.mrc", "MINUTES PERCENT\n[COURSE DATA]\n0 50\n5 50\n5 100\n10 100\n[END COURSE DATA]", true, "0:50 5:100 10:100")]
    [InlineData("a.erg", "[COURSE HEADER]\nMINUTES WATTS\n[END COURSE HEADER]\n[COURSE DATA]\n0 100\n1,0 200\n", false, "0:125 0.5:175 1:175")]
    [InlineData("a.ZWO", "<w><workout><IntervalsT Repeat=\"2\" OnDuration=\"60\" OnPower=\"1.2\" OffDuration=\"30\" OffPower=\"0.5\"/></workout></w>", true, "0:120 1:50 1.5:120 2.5:50 3:50")]
    public void Workout_formats_become_power_points(string name, string content, bool relative, string points)
    {
        // A GUID prefix keeps the file unique while the name keeps the extension that selects the
        // format. "a.ZWO" shows that the extension is matched without regard to case.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        File.WriteAllText(file, content);
        try
        {
            var result = WorkoutImporter.ImportFile(file);

            // MRC percent and ZWO fractions give relative profiles, while ERG watts gives an
            // absolute one. A flat stretch keeps one point, and a ramp such as ERG 100→200 W over
            // 1 minute becomes two halves at 125 and 175.
            Assert.Equal((ProfileType.PowbrinoLinled, relative), (result.ProfileType, result.IsRelative));
            Assert.Equal(points, string.Join(" ", result.Points.Select(p => FormattableString.Invariant($"{p.Position:0.##}:{p.Height:0.##}"))));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("a.zwo", "<w><name>x</name></w>", "keinen Workout-Abschnitt")]
    [InlineData("a.zwo", "<w><workout><FreeRide Duration=\"0\"/></workout></w>", "keine Workout-Abschnitte")]
    [InlineData("a.mrc", "MINUTES PERCENT\n[COURSE DATA]\n0 fünfzig\n", "Zeile \"0 fünfzig\"")]
    [InlineData("a.erg", "[COURSE DATA]\n0 100\n2 100\n", "MINUTES WATTS")]
    [InlineData("a.tcx", "", "nicht unterstützt")]
    public void Broken_workouts_are_refused_with_a_message(string name, string content, string message)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        File.WriteAllText(file, content);
        try
        {
            // Each refusal is an InvalidOperationException whose message names the problem: no
            // workout section, only zero-length sections, an unreadable line, a missing header, or
            // an unsupported extension.
            Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => WorkoutImporter.ImportFile(file)).Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Zwo_elements_without_a_target_are_reported_as_warnings()
    {
        var result = WorkoutImporter.ImportZwo(System.Xml.Linq.XDocument.Parse(Zwo));

        // Keeps the first word of each warning, or the first two when it starts with "Element".
        // The warnings come in document order.
        Assert.Equal(["FreeRide", "Element Sprint"], result.Warnings.Select(w => string.Join(' ', w.Split(' ').Take(w.StartsWith("Element") ? 2 : 1))));
        // The last point keeps the steady 80 % because neither FreeRide nor Sprint sets a target.
        Assert.Equal(80m, result.Points[^1].Height);
    }

    [Fact]
    public void Gpx_route_distances_heights_and_positions()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gpx");
        File.WriteAllText(file, Gpx);
        var profile = new Profile { ProfileType = ProfileType.Topographic };
        try
        {
            profile.ImportFromGpx(file);
        }
        finally
        {
            File.Delete(file);
        }

        // Each 0.001° step in latitude adds 111.19 m, and heights come straight from the ele
        // values.
        Assert.Equal([(0m, 100m), (111.19m, 110m), (222.39m, 130m)], profile.ProfilePoints.Select(p => (p.Position, p.Height)));
        // The waypoint "Gipfel" lies closest to the last track point, and its description lands
        // there.
        Assert.Equal("Gipfel", profile.ProfilePoints.Last().Description);
        Assert.Equal((30m, 0m), (profile.Ascent, profile.Descent));
        var lookup = new ProfileLookup(profile);
        // 166.79 m lies halfway between 111.19 and 222.39, so the height interpolates to the
        // midpoint of 110 and 130.
        Assert.Equal(120m, Math.Round(lookup.HeightAt(166.79m), 2));
        Assert.Equal((50.0015m, 8m), (Math.Round(lookup.GetLatLonFromPosition(166.79m).lat, 4), lookup.GetLatLonFromPosition(166.79m).lon));
        // ProfileLookup and Profile must agree on coordinates at the same position.
        Assert.Equal(profile.GetLatLonFromPosition(50m), lookup.GetLatLonFromPosition(50m));
    }
}
