using System.Reflection;
using System.Windows.Input;
using BrinoLin.AntProtocol;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ant;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using MvvmCross.Localization;

namespace BrinoLin.Core.Tests;

/// <summary>
/// Devices over ANT: each test runs the core's view models against the real AntInterface program,
/// which the build places beside the core (Prefs.BundledAntInterfacePath), on the stand-in stick
/// (trainers 2345 and 2346, straps 1001-1005). The stick writes what it transmits to TxLog.
/// </summary>
public sealed class AntDevicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own app,
    /// folder and TX log.
    /// </summary>
    private readonly CoreApp app = new();
    private readonly string txLog = Path.GetTempFileName();

    /// <summary>
    /// This must be set before any AntInterface starts, because each child process takes over the
    /// environment it is started with.
    /// </summary>
    public AntDevicesTests() => Environment.SetEnvironmentVariable("ANT_STUB_TX_LOG", txLog);

    [Fact]
    public async Task Finds_adds_activates_and_deletes_ANT_trainers()
    {
        var devices = await DevicesPageAsync();
        await AddAntDeviceAsync(devices.NewErgometerDeviceCommand, 2345);

        var first = Assert.Single(devices.ErgometerDevices!);
        // The trainer is stored as ANT FE-C and bound to number 2345, not to any trainer that
        // answers.
        Assert.Equal((DeviceConnectionType.AntFec, 2345, true), (first.Device.ConnectionType, first.Device.AntFecDeviceNumber, first.Device.AntFecUseSpecificDevice));
        // The first trainer added becomes the active one.
        Assert.Equal(first.Device.Id, app.Ioc.Resolve<Prefs>().ActiveErgometerDeviceId);

        // The saved trainer is listed again, as already added.
        devices.NewErgometerDeviceCommand.Execute(null);
        var finder = await app.WaitForAsync<DeviceFinderViewModel>();
        finder.AntOptionSelected = true;
        // The finder opens on Bluetooth; a device it heard before the switch may still be listed.
        await Shell.UntilAsync(() => finder.Devices.Count(d => d.Device is AntFecDeviceInfo) == 2);
        // The trainer already saved is listed but cannot be selected, so the same trainer can't be
        // added twice.
        Assert.False(finder.Devices.Single(d => d.Text.Contains("2345")).IsSelectable);
        finder.SelectedDevice = finder.Devices.Single(d => d.Text.Contains("2346"));
        finder.SelectCommand.Execute(null);
        await Shell.UntilAsync(() => devices.ErgometerDevices!.Count == 2);

        var second = devices.ErgometerDevices!.Single(r => r.Device.AntFecDeviceNumber == 2346);
        // 2346 is made active first, so the delete below removes 2345, which is no longer active.
        devices.SetActiveErgometerCommand.Execute(second);
        await Shell.UntilAsync(() => app.Ioc.Resolve<Prefs>().ActiveErgometerDeviceId == second.Device.Id);
        devices.SelectedErgometerDevice = devices.ErgometerDevices!.Single(r => r != second);
        devices.DeleteErgometerCommand.Execute(null);
        await Shell.UntilAsync(() => devices.ErgometerDevices!.Count == 1);
        // The database file is read directly to confirm that the delete reached storage, not just
        // the list.
        using var context = new EcContext(app.PathOf("ant.db"));
        Assert.Equal(2346, Assert.Single(context.Device).AntFecDeviceNumber);

        // A strap that the scan reports again stays one entry (the strap scan ends after four).
        devices.NewPulsmesserDeviceCommand.Execute(null);
        finder = await app.WaitForAsync<DeviceFinderViewModel>();
        finder.AntOptionSelected = true;
        // The status is compared with the localized "scan finished" text for four devices.
        await Shell.UntilAsync(() => finder.StatusText == Text("DeviceFinderViewModel", "ScanFinished", 4));
        // Reflection reaches the launcher's private HrmDeviceFound callback. Calling it with 1002
        // imitates the scan reporting that strap a second time.
        var launcher = Field<AntInterfaceLauncher>(finder, "launcher");
        Field<Action<HrmDeviceFoundMessage>>(launcher, "HrmDeviceFound")(new HrmDeviceFoundMessage(1002, 1));
        // The list still holds four straps, so the repeated report did not add an entry.
        Assert.Equal(4, finder.Devices.Count(d => d.Device is AntHrmDeviceInfo));
        finder.AbortCommand.Execute(null);
    }

    [Fact]
    public async Task Tests_an_ANT_trainer_and_strap()
    {
        var devices = await DevicesPageAsync();
        await AddAntDeviceAsync(devices.NewErgometerDeviceCommand, 2346);
        await AddAntDeviceAsync(devices.NewPulsmesserDeviceCommand, 1002);

        devices.TestAntFecCommand.Execute(null);
        // WaitForAsync returns only when the test window is the newest view model and reports
        // success.
        var test = await app.WaitForAsync<TestRunningViewModel>(t => t.TestSucceeded);
        Assert.Equal(Text("DevicesViewModel", "AntFecTestSuccess"), test.StatusText);
        test.AbortCommand.Execute(null);
        // Waiting for the shell to be newest again makes sure the trainer test window has closed
        // before the strap test opens its own.
        await app.WaitForAsync<ShellViewModel>();

        devices.TestAntHrmCommand.Execute(null);
        test = await app.WaitForAsync<TestRunningViewModel>(t => t.TestSucceeded);
        // The bpm placeholder is filled with the pattern "[0-9]+", so the match accepts any heart
        // rate.
        Assert.Matches(Text("DevicesViewModel", "HrTestSuccess", "[0-9]+"), test.StatusText);
        Assert.Equal(Text("TestRunningViewModel", "Ok"), test.ButtonLabel);
    }

    [Fact]
    public async Task Trains_with_an_ANT_trainer_and_strap_and_broadcasts_the_power()
    {
        var devices = await DevicesPageAsync();
        await AddAntDeviceAsync(devices.NewErgometerDeviceCommand, 2345);
        await AddAntDeviceAsync(devices.NewPulsmesserDeviceCommand, 1003);
        var prefs = app.Ioc.Resolve<Prefs>();
        // AntInterfaceEnabled turns on sending the trainer's power back out as a power sensor.
        prefs.AntInterfaceEnabled = true;
        prefs.SaveChanges();

        // Training starts only when the trainer's 100 W and a pulse from strap 1003 both show in
        // ErgoData.
        var training = await StartTrainingAsync(t => t.ErgoData is { Power: 100, Pulse: > 0 });
        // In the check that follows, the line must end in 6400, which is 0x0064 = 100 W in
        // little-endian order.
        Assert.True(training.AntInterfaceConnected);
        // The power the trainer reports goes out again as a power sensor (page 0x10, 100 W).
        await TransmittedAsync(line => line.StartsWith("0 12345/11/5 10") && line.EndsWith("6400"));

        // With the gearshift the app sends target power (page 0x31), which the trainer follows.
        training.UseGearshifter = true;
        // Channel 1 to trainer 2345 with page 0x31 is the target power.
        await TransmittedAsync(line => line.StartsWith("1 2345/17/5 31"));
        // The trainer follows the target, so the measured power moves away from its starting 100
        // W.
        await Shell.UntilAsync(() => training.ErgoData?.PowerActual is not 100);
        training.PrepareClose();
    }

    [Fact]
    public async Task Trains_with_the_FE_C_simulation_without_a_stick()
    {
        var devices = await DevicesPageAsync();
        await AddAntDeviceAsync(devices.NewErgometerDeviceCommand, 2345);
        var prefs = app.Ioc.Resolve<Prefs>();
        prefs.AntFecSimulation = true;
        prefs.SaveChanges();
        Environment.SetEnvironmentVariable("ANT_STUB_NO_STICK", "1");

        var training = await StartTrainingAsync(t => t.ErgoData is { Power: > 0, Cadence: > 0 });
        training.PrepareClose();
    }

    [Fact]
    public async Task A_missing_stick_reaches_the_user()
    {
        var devices = await DevicesPageAsync();
        // This is set before the finder opens, so the AntInterface that the ANT scan starts finds
        // no stick.
        Environment.SetEnvironmentVariable("ANT_STUB_NO_STICK", "1");
        devices.NewErgometerDeviceCommand.Execute(null);
        var finder = await app.WaitForAsync<DeviceFinderViewModel>();

        finder.AntOptionSelected = true;

        await Shell.UntilAsync(() => finder.StatusText == Text("DeviceFinderViewModel", "AntStickError"));
    }

    [Fact]
    public void An_AntInterface_of_another_version_or_commit_is_refused()
    {
        // Same version with commits that differ only in case passes, and a commit reported as
        // "unknown" passes.
        Assert.True(AntInterfaceLauncher.IsCompatibleVersion("1.0.0.0", "1.0.0.0", "88fbd52", "88FBD52"));
        Assert.True(AntInterfaceLauncher.IsCompatibleVersion("1.0.0.0", "1.0.0.0", "88fbd52", "unknown"));
        // A different version, a missing version or a different commit is refused.
        Assert.False(AntInterfaceLauncher.IsCompatibleVersion("1.0.0.0", "1.0.1.0", "88fbd52", "88fbd52"));
        Assert.False(AntInterfaceLauncher.IsCompatibleVersion("1.0.0.0", null, "88fbd52", null));
        Assert.False(AntInterfaceLauncher.IsCompatibleVersion("1.0.0.0", "1.0.0.0", "88fbd52", "1234567"));
    }

    private async Task<DevicesViewModel> DevicesPageAsync()
    {
        // Each test creates its own ant.db and user, then opens the devices page.
        var shell = await app.LoginAsync("ant.db", "anna");
        shell.ShowDevicesCommand.Execute(null);
        return (DevicesViewModel)(await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is DevicesViewModel)).CurrentPageViewModel;
    }

    /// <summary>Adds the device of that number through the finder's ANT scan.</summary>
    private async Task AddAntDeviceAsync(ICommand newDevice, int number)
    {
        // The devices page is found again through the open shell, so the helper needs only the
        // command.
        var devices = (DevicesViewModel)app.Navigation.OpenViewModels.OfType<ShellViewModel>().Single().CurrentPageViewModel;
        // Counting both lists lets one helper serve trainers and straps alike.
        int before = devices.ErgometerDevices!.Count + devices.PulsmesserDevices!.Count;
        newDevice.Execute(null);
        var finder = await app.WaitForAsync<DeviceFinderViewModel>();
        finder.AntOptionSelected = true;
        await Shell.UntilAsync(() => finder.Devices.Any(d => d.Text.Contains(number.ToString())));
        // Single throws if more than one listed device has the number in its text.
        finder.SelectedDevice = finder.Devices.Single(d => d.Text.Contains(number.ToString()));
        finder.SelectCommand.Execute(null);
        // Success is seen when either list has grown by an entry.
        await Shell.UntilAsync(() => devices.ErgometerDevices.Count + devices.PulsmesserDevices.Count > before);
    }

    /// <summary>Starts a free training from the Shell; the connect dialog closes once the trainer answers.</summary>
    private async Task<FreiesTrainingWindowViewModel> StartTrainingAsync(Func<FreiesTrainingWindowViewModel, bool> until)
    {
        // T is taken from the condition, so the wait is for the free training window.
        app.Navigation.OpenViewModels.OfType<ShellViewModel>().Single().NewFreePracticeCommand.Execute(null);
        return await app.WaitForAsync(until);
    }

    /// <summary>
    /// The whole TX log is read again on each poll until a line matches.
    /// </summary>
    private Task TransmittedAsync(Func<string, bool> match) => Shell.UntilAsync(() => File.ReadAllLines(txLog).Any(match));

    /// <summary>
    /// This reads a non-public instance field declared on the target's runtime type; the
    /// null-forgiving operator turns a missing field into an exception.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// This builds the same localized text the view models show, so the checks don't depend on the
    /// language.
    /// </summary>
    private static string Text(string type, string name, params object[] args) =>
        new MvxLanguageBinder("", type).GetText(name, args);

    public void Dispose()
    {
        // The variables are cleared so that the next test starts with a normal stick.
        Environment.SetEnvironmentVariable("ANT_STUB_TX_LOG", null);
        Environment.SetEnvironmentVariable("ANT_STUB_NO_STICK", null);
        app.Dispose();
        File.Delete(txLog);
        // A killed AntInterface leaves its pipes' socket files behind.
        foreach (var socket in Directory.GetFiles(Path.GetTempPath(), $"CoreFxPipe_BrinoLin{Environment.ProcessId}_*"))
            File.Delete(socket);
    }
}
