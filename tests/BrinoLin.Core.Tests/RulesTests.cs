/*
 * Pins down domain rules that need no serial device: unit conversion and formatting for distance,
 * speed, elevation and weight, reading the schema version out of migration identifiers, the skin
 * chosen from stored settings at start-up, and a FIT workout written to a temporary file and read
 * back. Each test builds its own converter, app or file, so the tests share no state.
 */
using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;

namespace BrinoLin.Core.Tests;

public class RulesTests
{
    /// <summary>
    /// An explicit unit overrides the unit system. Imperial with kilometres still gives 5 km and 36
    /// km/h. Metric with miles gives 5000 m as 3.106856 mi, and 10 m/s as 22.369363 mph (36 km/h
    /// divided by 1.609344).
    /// </summary>
    [Theory]
    [InlineData(UnitSystem.Metric, DistanceUnit.System, 5.0, "km/h", 36.0)]
    [InlineData(UnitSystem.ImperialUs, DistanceUnit.System, 3.106856, "mph", 22.369363)]
    [InlineData(UnitSystem.ImperialUs, DistanceUnit.Kilometers, 5.0, "km/h", 36.0)]
    [InlineData(UnitSystem.Metric, DistanceUnit.Mile, 3.106856, "mph", 22.369363)]
    public void Distance_and_speed_follow_the_unit(UnitSystem system, DistanceUnit unit, double fiveKm, string speedSymbol, double tenMetresPerSecond)
    {
        var converter = new UnitConverter(system, unit);

        Assert.Equal(fiveKm, converter.DistanceFromMeters(5000), 5);
        // Converting the shown distance back must land within two decimals of 5000 m.
        Assert.Equal(5000, converter.DistanceToMeters(fiveKm), 2);
        Assert.Equal(speedSymbol, converter.SpeedSymbol);
        Assert.Equal(tenMetresPerSecond, converter.SpeedFromMetersPerSecond(10), 5);
    }

    /// <summary>
    /// Under the imperial system 1000 m shows as 3281 ft (1000 / 0.3048 = 3280.84, formatted with
    /// no decimals), while an explicit metre unit keeps metres.
    /// </summary>
    [Theory]
    [InlineData(UnitSystem.Metric, ElevationUnit.System, "1000 m")]
    [InlineData(UnitSystem.ImperialUs, ElevationUnit.System, "3281 ft")]
    [InlineData(UnitSystem.ImperialUs, ElevationUnit.Meter, "1000 m")]
    public void Elevation_follows_the_unit(UnitSystem system, ElevationUnit unit, string shown) =>
        Assert.Equal(shown, new UnitConverter(system, elevation: unit).FormatElevation(1000, 0, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// 70 kg formats as 154.3 lb (70 × 2.20462) or as 11 st 0.3 lb (154.3 lb less 11 × 14 lb).
    /// Typed input goes the other way; the metric row shows a comma accepted as the decimal
    /// separator and 72.25 rounded to 72.3.
    /// </summary>
    [Theory]
    [InlineData(UnitSystem.Metric, WeightUnit.System, "70 kg", "72,25", 72.3)]
    [InlineData(UnitSystem.ImperialUs, WeightUnit.System, "154.3 lb", "154.3", 70.0)]
    [InlineData(UnitSystem.Metric, WeightUnit.Stones, "11 st 0.3 lb", "11 0.3", 70.0)]
    public void Weight_follows_the_unit(UnitSystem system, WeightUnit unit, string shown, string typed, double kilograms)
    {
        var converter = new UnitConverter(system, weight: unit);

        Assert.Equal(shown, converter.FormatWeight(70, System.Globalization.CultureInfo.InvariantCulture));
        Assert.True(converter.TryParseWeightInput(typed, out var parsed));
        Assert.Equal((decimal)kilograms, parsed);
        // Three space-separated numbers are refused in every row, whatever the unit.
        Assert.False(converter.TryParseWeightInput("1 2 3", out _));
    }

    [Fact]
    public void Schema_version_comes_from_the_migration_name()
    {
        // The version is read from the underscore-separated numbers after the Version_ marker.
        Assert.Equal(new Version(3, 1, 4, 0), DatabaseModelVersion.FromMigrationId("20240101120000_Version_3_1_4_0"));
        // A component that is not a number throws instead of yielding a partial version, as does a
        // name without the underscore-separated form.
        Assert.Throws<InvalidOperationException>(() => DatabaseModelVersion.FromMigrationId("20240101120000_Version_1_2_3_4b"));
        Assert.Throws<InvalidOperationException>(() => DatabaseModelVersion.FromMigrationId("20260923081855_Version3110"));
        // A list holding only a class that is not a migration also throws.
        Assert.Throws<InvalidOperationException>(() => DatabaseModelVersion.FromMigrations([typeof(RulesTests)]));
    }

    /// <summary>
    /// A stored name that matches a skin is kept; an unknown name or none at all falls back to
    /// Light.
    /// </summary>
    [Theory]
    [InlineData("Dark", Skin.Dark)]
    [InlineData("Tron", Skin.Light)]
    [InlineData(null, Skin.Light)]
    public async Task Skin_choice_falls_back_to_the_first(string? stored, Skin expected)
    {
        using var app = new CoreApp(settings => settings.Skin = stored);

        var splash = await app.WaitForAsync<SplashScreenViewModel>();

        Assert.Equal(expected, splash.Skin);
        // The application object and the settings must agree with the splash, so the settings are
        // rewritten with the resolved name and an unknown one is replaced.
        Assert.Equal(expected, app.Ioc.Resolve<BrinoLinApplication>().Skin);
        Assert.Equal(expected.ToString(), app.Settings.Skin);
    }

    [Fact]
    public void Fit_workout_round_trip()
    {
        // The last two points share height 250, so the round trip must keep a repeated height and
        // the absolute positions.
        var profile = new Profile
        {
            Name = "Intervalle",
            ProfileType = ProfileType.PowbrinoLinled,
            ProfilePoints =
            [
                new ProfilePoint { Position = 0, Height = 150 },
                new ProfilePoint { Position = 5, Height = 250 },
                new ProfilePoint { Position = 12, Height = 250 },
            ]
        };
        // A GUID in the name keeps parallel runs from sharing the temporary file.
        var file = Path.Combine(Path.GetTempPath(), $"workout-{Guid.NewGuid():N}.fit");
        try
        {
            FitWorkout.Export(file, profile);
            var imported = FitWorkout.Import(file);

            Assert.Equal("Intervalle", imported.Name);
            Assert.Equal(ProfileType.PowbrinoLinled, imported.ProfileType);
            // Positions come back absolute, not relative, and as decimals equal to the exported
            // values.
            Assert.False(imported.IsRelative);
            Assert.Equal([(0m, 150m), (5m, 250m), (12m, 250m)],
                imported.Points.Select(p => (p.Position, p.Height)).ToList());
        }
        finally
        {
            // The file is removed even when an assertion fails.
            File.Delete(file);
        }
    }
}
