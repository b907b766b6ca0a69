using System.Text.RegularExpressions;
using BrinoLin.AntProtocol;

namespace AntInterface.Tests;

public class AntInterfaceTests
{
    /// <summary>
    /// These runs pass connect: false, so the helper never opens the data pipe and only reads
    /// standard output and the exit code.
    /// </summary>
    [Theory]
    [InlineData("--help", "Verwendung:")]
    [InlineData("--version", "1.0.0")]
    public void Help_and_version_are_printed(string arguments, string expected)
    {
        using var run = new AntInterfaceRun(arguments, connect: false);

        Assert.Equal(0, run.ExitCode());
        // A line passes if it equals the expected text or starts with it followed by a space, so
        // "1.0.0" and "1.0.0 something" both count. Assert.Single needs exactly one such line.
        Assert.Single(run.Output(line => line == expected || line.StartsWith(expected + " "), 1));
    }

    [Fact]
    public void Fec_trainer_pages_reach_the_data_pipe_and_target_power_goes_out_as_page_0x31()
    {
        using var run = new AntInterfaceRun("--fec");

        // The first page is 0x10: no power or cadence yet, and the trainer's heart rate byte 0xFF
        // (no strap) stays null.
        var first = run.Next<FecTelemetryMessage>();
        Assert.Null(first.Power);
        Assert.Null(first.HeartRate);
        Assert.InRange(first.SpeedKmh!.Value, 20, 30);
        Assert.Equal(3, first.FitnessEquipmentState);
        Assert.Equal(100, run.Next<FecTelemetryMessage>(t => t.Power is not null).Power);

        run.Send(new TargetPowerMessage(250));

        // The last two payload bytes E8 03 are 0x03E8 = 1000 in little-endian order; in FE-C's
        // 0.25 W units that is 250 W, and the FF bytes before them are unused fields.
        Assert.Single(run.Transmitted(line => line == "1 2345/17/5 31FFFFFFFFFFE803", 1));
        // Once the trainer follows the new target, later pages show 250 W, a cadence of 85 and a
        // speed of about 34 km/h. The distance has built up by then.
        var following = run.Next<FecTelemetryMessage>(t => t.Power == 250);
        Assert.Equal(85, following.Cadence);
        Assert.InRange(following.SpeedKmh!.Value, 33, 35);
        Assert.Null(following.HeartRate);
        Assert.True(following.DistanceMeters > 0);
    }

    [Fact]
    public void Heart_rate_of_the_chosen_strap_reaches_the_data_pipe()
    {
        using var run = new AntInterfaceRun("--hr --hr-device 1003");

        Assert.InRange(run.Next<HrTelemetryMessage>().Bpm, 115, 121);
    }

    [Fact]
    public void Hr_scan_excludes_each_strap_found_and_stops_with_a_full_exclude_list()
    {
        using var run = new AntInterfaceRun("--hr-scan");

        var found = Enumerable.Range(0, 4).Select(_ => run.Next<HrmDeviceFoundMessage>()).ToArray();

        Assert.Equal([1001, 1002, 1003, 1004], found.Select(f => (int)f.DeviceNumber));
        Assert.All(found, f => Assert.Equal(1, f.TransmissionType));
        Assert.Equal(4, run.Next<HrmScanFinishedMessage>().DeviceCount);
    }

    [Fact]
    public void Fec_scan_excludes_each_trainer_found_and_finishes_on_the_search_timeout()
    {
        using var run = new AntInterfaceRun("--fec-scan");

        Assert.Equal(2345, run.Next<FecDeviceFoundMessage>().DeviceNumber);
        // This compares the whole message by value: device 2346 with transmission type 5.
        Assert.Equal(new FecDeviceFoundMessage(2346, 5), run.Next<FecDeviceFoundMessage>());
        // Two trainers exist, so the scan reports two and then finishes.
        Assert.Equal(2, run.Next<FecScanFinishedMessage>().DeviceCount);
    }

    [Fact]
    public void Raw_scan_logs_every_device_in_range()
    {
        using var run = new AntInterfaceRun("--raw-scan");

        var heard = run.Output(line => line.StartsWith("RAW-Scan: Sender gehört"), 7);

        Assert.Equal(7, heard.Length);
        Assert.Contains(heard, line => line.Contains("Geräte-Nummer 2346, Device Type 17"));
        Assert.Contains(heard, line => line.Contains("Geräte-Nummer 1005, Device Type 120"));
    }

    [Fact]
    public void Simulated_trainer_answers_a_target_power()
    {
        // --simulate-fec answers from a simulated trainer. It starts at about 150 W.
        using var run = new AntInterfaceRun("--simulate-fec");

        Assert.InRange(run.Next<FecTelemetryMessage>().Power!.Value, 145, 155);
        run.Send(new TargetPowerMessage(250));

        // The returned page is not used; if no page lands within 245 to 255 W in time, Next throws
        // and the test fails.
        run.Next<FecTelemetryMessage>(t => t.Power is >= 245 and <= 255);
    }

    [Fact]
    public void Power_broadcast_sends_the_power_and_cadence_from_the_control_pipe()
    {
        // The power broadcast goes out on channel 0 as device 777, with device type 11 for a power
        // sensor.
        using var run = new AntInterfaceRun("--device-id 777");

        run.Send(new PowerDataMessage(300, 90));

        // Page 0x10: event count, balance 0xFF, cadence 90, accumulated power, power 300 W.
        var pages = run.Transmitted(line => Regex.IsMatch(line, "^0 777/11/5 10..FF5A....2C01$"), 2);
        // Two matching pages show that the values keep being broadcast after the single message.
        Assert.Equal(2, pages.Length);
    }

    [Fact]
    public void Test_mode_broadcasts_changing_values_in_range()
    {
        // Test mode broadcasts on its own as device 12345, so no pipe connection is needed.
        using var run = new AntInterfaceRun("--test", connect: false);

        // The third space-separated field of each TX line is the hex payload, turned back into
        // bytes here.
        var pages = run.Transmitted(line => line.StartsWith("0 12345/11/5 10"), 8)
            .Select(line => Convert.FromHexString(line.Split(' ')[2])).ToArray();

        // Byte 3 is the cadence, held between 60 and 80.
        Assert.All(pages, page => Assert.InRange(page[3], 60, 80));
        // Bytes 6 and 7 form the power little-endian; it must stay within 25 to 400 W and take
        // more than one value across eight pages.
        Assert.All(pages, page => Assert.InRange(page[6] | page[7] << 8, 25, 400));
        Assert.True(pages.Select(page => page[6] | page[7] << 8).Distinct().Count() > 1);
    }

    [Fact]
    public void Missing_stick_is_reported_on_the_data_pipe_before_the_program_exits()
    {
        using var run = new AntInterfaceRun("--fec", stick: false);

        var error = run.Next<ErrorMessage>();

        Assert.Equal("ANT-Stick", error.Role);
        Assert.True(error.Fatal);
        // The fatal error reaches the pipe first, then the program exits with code 1.
        Assert.Equal(1, run.ExitCode());
    }
}
