/*
 * Drives the serial ergometer support end to end against a Python script that answers on a
 * pseudo-terminal. It covers listing the port, creating a serial device, the connection test, a
 * free training, reconnecting after the device goes silent, logging the serial traffic and parsing
 * replies. StandInErgometer starts the script and exposes the port it prints. DevicesPageAsync and
 * then SerialDeviceAsync log in and build a serial device before each scenario runs. Each test
 * disposes its own script process and app.
 */
using System.Diagnostics;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Core.ViewModels;
using BrinoLin.Ec2;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrinoLin.Core.Tests;

/// <summary>The serial Kettler jobs on the stand-in ergometer (stubs/KettlerErgometer).</summary>
public class SerialErgometerTests
{
    /// <summary>
    /// DevicesPageAsync names the link in BRINOLIN_SERIAL_PORTS, so the listed ports must include
    /// the port the script printed.
    /// </summary>
    [Fact]
    public async Task Devices_page_lists_the_port_and_creates_a_serial_device()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var devices = await DevicesPageAsync(app);

        Assert.Contains(kettler.Port, devices.Ports!);
        devices.NewErgometerDeviceCommand.Execute(null);
        var finder = await app.WaitForAsync<DeviceFinderViewModel>();
        finder.SerialOptionSelected = true;
        finder.CreateSerialCommand.Execute(null);

        // The predicate ignores the shell and watches the devices page, waiting until the new
        // device is selected.
        await app.WaitForAsync<ShellViewModel>(_ => devices.SelectedErgometerDevice != null);
        // Exactly one device exists, and it uses the serial connection type.
        Assert.Equal(DeviceConnectionType.Seriell, Assert.Single(devices.ErgometerDevices!).Device.ConnectionType);
    }

    [Fact]
    public async Task Test_finds_the_ergometer_by_its_baud_rate()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var devices = await SerialDeviceAsync(app, kettler.Port);

        // The test command has to find the baud rate itself; the script runs at 9600, and that
        // rate is then stored on the device.
        devices.TestSerialCommand.Execute(null);

        // The connect view appears first, and control then returns to the shell, where exactly one
        // dialog holds the success text naming the port.
        await app.WaitForAsync<ConnectToErgometerViewModel>();
        await app.WaitForAsync<ShellViewModel>();
        Assert.Equal(Text("DevicesViewModel", "SerialTestSuccess", kettler.Port), Assert.Single(app.Dialogs.Shown));
        Assert.Equal(9600, devices.SelectedErgometerDevice!.Device.SerialBaudRate);
    }

    [Fact]
    public async Task Training_finds_the_baud_rate_sends_power_and_receives_readings()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var devices = await SerialDeviceAsync(app, kettler.Port);

        devices.Shell.NewFreePracticeCommand.Execute(null);
        var training = await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData != null);
        training.UseGearshifter = true;

        // The stand-in starts at 25 W and reports the power it was sent, at 80 rpm.
        await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData is { Cadence: 80, Power: not 25, PowerActual: > 25 });
        // The baud rate found when the session started is saved to the user's database, not only
        // held in memory.
        await using (var context = new EcContext(app.PathOf("serial.db")))
            Assert.Equal(9600, context.Device.Single().SerialBaudRate);
        // Closing the training ends its session before the app and the script are disposed.
        await app.Navigation.Close(training);
    }

    [Fact]
    public async Task Training_reconnects_after_the_ergometer_was_off()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var devices = await SerialDeviceAsync(app, kettler.Port);
        devices.Shell.NewFreePracticeCommand.Execute(null);
        var training = await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData != null);

        // Switching off keeps the port open but stops the answers, which the training must notice
        // and flag.
        kettler.Switch();
        await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgometerConnectionLost);
        kettler.Switch();

        // After switching on again, the same training reconnects without a restart and clears the
        // flag.
        await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => !t.ErgometerConnectionLost);
        await app.Navigation.Close(training);
    }

    [Fact]
    public async Task Serial_port_logging_writes_the_traffic_to_the_log()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var ergometer = app.Ioc.Resolve<KettlerErgometer>();
        // Both the logging switch and the log level are global, so the finally block restores them
        // even if the connection throws, keeping later tests unaffected.
        Reg.EnableSerialPortLogging = true;
        LoggingConfig.ApplyLogLevel(LogLevel.Debug);
        try
        {
            // Opening and closing at the known 9600 baud is enough to produce the logged exchange
            // asserted below.
            ergometer.EstablishConnection(kettler.Port, 9600);
            ergometer.CloseConnection();
        }
        finally
        {
            Reg.EnableSerialPortLogging = false;
            LoggingConfig.ApplyLogLevel(LogLevel.Information);
        }

        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoLin3", "logs");
        // The logger may still hold the files open, hence FileShare.ReadWrite. Single picks the
        // one file that recorded opening this port and fails if none or several did.
        var log = Directory.GetFiles(logs).Select(f => new StreamReader(File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd())
            .Single(text => text.Contains($"opening serial port {kettler.Port} "));
        // Both the raw write of the CM command and its command-and-reply line must appear.
        Assert.Contains("WriteLine(\"CM\")", log);
        Assert.Contains("Sent: CM, Received: ACK", log);
    }

    [Fact]
    public async Task Reconnector_waits_until_the_ergometer_answers_again()
    {
        using var kettler = new StandInErgometer();
        using var app = new CoreApp();
        var ergometer = app.Ioc.Resolve<KettlerErgometer>();
        // Connects directly, without the UI, at the rate the script uses.
        ergometer.EstablishConnection(kettler.Port, 9600);

        kettler.Switch();
        // With the device silent, a read fails with ReceiveDataException.
        Assert.Throws<ReceiveDataException>(() => ergometer.Receive());
        var reconnect = ErgometerReconnector.ReconnectAsync(ergometer, kettler.Port, null, app.Ioc.Resolve<IBleFtmsScanner>(),
            NullLogger.Instance, CancellationToken.None);
        // After 2.5 s of silence the reconnect must still be pending: it neither gives up nor
        // reports success early.
        await Task.Delay(2500);
        Assert.False(reconnect.IsCompleted);
        kettler.Switch();

        // Once answers return, the reconnect must finish within 20 s, and the same ergometer
        // object reads 80 rpm again.
        await reconnect.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(80, ergometer.Receive().Frequency);
        ergometer.CloseConnection();
    }

    [Fact]
    public void Reply_parser_reads_a_status_line_and_refuses_the_rest()
    {
        // Only PowerMax is set and no connection is opened, so the parser works on plain strings.
        var kettler = new KettlerErgometer(NullLogger<KettlerErgometer>.Instance) { PowerMax = 400 };

        // In an eight-field tab-separated line, pulse is field 0, cadence field 1, set power field
        // 4 and actual power field 7.
        var data = kettler.ConvertReceiveString("72\t80\t280\t12\t150\t30\t05:00\t148");
        Assert.Equal((72, 80, 150, 148), (data.Pulse, data.Frequency, data.Power, data.PowerActual));
        // Nine fields: every field one later.
        Assert.Equal(148, kettler.ConvertReceiveString("1\t72\t80\t280\t12\t150\t30\t05:00\t148").PowerActual);
        // An actual power of 401, above PowerMax 400, is read as 0.
        Assert.Equal(0, kettler.ConvertReceiveString("72\t80\t280\t12\t150\t30\t05:00\t401").PowerActual);
        // A line that is not a status line, or that has too few fields, gives null, whereas a
        // non-numeric field throws FormatException.
        Assert.Null(kettler.ConvertReceiveString("ERROR"));
        Assert.Null(kettler.ConvertReceiveString("72\t80\t280"));
        Assert.Throws<FormatException>(() => kettler.ConvertReceiveString("72\tx\t280\t12\t150\t30\t05:00\t148"));
    }

    /// <summary>
    /// The environment variable is process-wide and points the port list at the script's link. The
    /// wait holds until the page has loaded its port list.
    /// </summary>
    private static async Task<DevicesViewModel> DevicesPageAsync(CoreApp app)
    {
        Environment.SetEnvironmentVariable("BRINOLIN_SERIAL_PORTS", StandInErgometer.Folder + "/ttyKettler");
        var shell = await app.LoginAsync("serial.db", "sepp");
        shell.ShowDevicesCommand.Execute(null);
        return (DevicesViewModel)(await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is DevicesViewModel { Ports: not null })).CurrentPageViewModel;
    }

    /// <summary>
    /// Creates the device through the same UI steps a user takes, then sets the port and commits,
    /// so the device is saved before any test or training uses it.
    /// </summary>
    private static async Task<DevicesViewModel> SerialDeviceAsync(CoreApp app, string port)
    {
        var devices = await DevicesPageAsync(app);
        devices.NewErgometerDeviceCommand.Execute(null);
        var finder = await app.WaitForAsync<DeviceFinderViewModel>();
        finder.SerialOptionSelected = true;
        finder.CreateSerialCommand.Execute(null);
        await app.WaitForAsync<ShellViewModel>(_ => devices.SelectedErgometerDevice != null);
        devices.SelectedErgometerDevice!.Device.SerialPort = port;
        await devices.CommitErgometerAsync();
        return devices;
    }

    /// <summary>
    /// Reads localized texts through the global MvvmCross container that the running app set up.
    /// </summary>
    private static string Text(string type, string name, params object[] args) =>
        MvvmCross.Mvx.IoCProvider!.Resolve<MvvmCross.Localization.IMvxTextProvider>().GetText("", type, name, args)!;
}

/// <summary>Runs stubs/KettlerErgometer/kettler_ergometer.py at 9600 baud on a pty behind a fixed link.</summary>
internal sealed class StandInErgometer : IDisposable
{
    /// <summary>
    /// Created once per test run and shared by every instance, so each script links its port under
    /// the same path.
    /// </summary>
    public static readonly string Folder = Directory.CreateTempSubdirectory("kettler-").FullName;
    private readonly Process process;

    public StandInErgometer()
    {
        // The script path is resolved from five directories above the test output folder.
        var script = Path.GetFullPath("stubs/KettlerErgometer/kettler_ergometer.py",
            Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        process = Process.Start(new ProcessStartInfo("python3", [script, "--link", Path.Combine(Folder, "ttyKettler")])
            { RedirectStandardOutput = true })!;
        // The script's first output line is its port name, and the constructor blocks until that
        // line arrives.
        Port = process.StandardOutput.ReadLine()!;
    }

    public string Port { get; }

    /// <summary>Switches the ergometer off (nothing answers, the port stays) or on again.</summary>
    public void Switch() => Process.Start("kill", ["-USR1", process.Id.ToString()])!.WaitForExit();

    public void Dispose()
    {
        // Kills the script and waits for it, so the process is gone before the next test starts
        // another on the same link.
        process.Kill();
        process.WaitForExit();
    }
}
