using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Core.ViewModels;
using BrinoLin.Ec2;
using BrinoLin.Core.Model;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Storage.Streams;

namespace BrinoLin.Core.Tests;

/// <summary>The core's Bluetooth LE jobs on the stand-in radio: FTMS bike, heart-rate strap, Tacx FE-C trainer.</summary>
public class BleTests
{
    /// <summary>
    /// These equal the addresses the simulated peripherals advertise, so scans and connects can be
    /// checked against them.
    /// </summary>
    private const ulong FtmsBike = 0x00_12_4B_A9_33_10;
    private const ulong HeartRateStrap = 0xF3_4C_2A_91_5E_07;
    private const ulong TacxTrainer = 0xE1_6A_33_0C_45_9B;

    [Fact]
    public async Task Adapter_check_scan_name_and_address()
    {
        using var app = new CoreApp();
        var ftms = app.Ioc.Resolve<IBleFtmsScanner>();
        var hrs = app.Ioc.Resolve<IBleHrsScanner>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        Assert.True(await ftms.CheckAdapterSupportAsync());
        Assert.Equal(new BleDeviceInfo(FtmsBike, "SIM FTMS Bike", BleProfile.Ftms), await ftms.ScanForFirstAsync(cts.Token));
        Assert.Equal(HeartRateStrap, (await hrs.ScanForFirstAsync(cts.Token)).Address);
        var found = new List<BleDeviceInfo>();
        using (var scan = new CancellationTokenSource(TimeSpan.FromMilliseconds(600)))
            await ftms.ScanForAllAsync(found.Add, scan.Token);
        // Six hundred milliseconds of scanning with the FTMS scanner finds the bike and the Tacx
        // trainer but not the strap; the profiles are sorted because the order of discovery is not
        // fixed.
        Assert.Equal([BleProfile.Ftms, BleProfile.TacxFec], found.Select(d => d.Profile).Order());
        Assert.Equal("SIM Tacx Trainer", await ftms.ResolveNameAsync(TacxTrainer));
        Assert.Equal(BleProfile.TacxFec, (await ftms.ConnectAsync(TacxTrainer, cts.Token)).Profile);
        var heard = new HashSet<ulong>();
        using (var observe = new CancellationTokenSource(TimeSpan.FromMilliseconds(600)))
            await hrs.ObserveAdvertisementsAsync(a => { lock (heard) heard.Add(a); }, observe.Token);
        // Advertisement watching hears all three peripherals; sorted by address, the bike
        // (0x0012…) comes before the Tacx trainer (0xE1…) and the strap (0xF3…).
        Assert.Equal([FtmsBike, TacxTrainer, HeartRateStrap], heard.Order());
        // The top two bits of 0xE1 are both set, which marks a static random address in Bluetooth
        // LE.
        Assert.True(BleAddressResolver.IsStaticRandom(TacxTrainer));
        using var device = await BleAddressResolver.OpenDeviceAsync(TacxTrainer, NullLogger.Instance, "Test", cts.Token);
        Assert.Equal("SIM Tacx Trainer", device!.Name);
    }

    [Fact]
    public async Task Devices_page_finds_saves_tests_and_shows_presence()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("ble.db", "ben");
        await shell.ShowDevicesAsync();
        var devices = await WaitAsync(() => shell.CurrentPageViewModel as DevicesViewModel);

        devices.NewErgometerDeviceCommand.Execute(null);
        // The ergometer finder lists the FTMS bike and the Tacx trainer; the pulse finder below
        // lists only the strap.
        var finder = await app.WaitForAsync<DeviceFinderViewModel>(f => f.Devices.Count == 2);
        finder.SelectedDevice = finder.Devices.Single(d => ((BleDeviceInfo)d.Device).Profile == BleProfile.Ftms);
        finder.SelectCommand.Execute(null);
        var bike = await WaitAsync(() => devices.ErgometerDevices!.FirstOrDefault(r => r.IsActive));
        Assert.Equal((DeviceConnectionType.Ble, "00124BA93310", "SIM FTMS Bike"), (bike.Device.ConnectionType, bike.Device.BleDeviceAddress, bike.Device.BleDeviceName));
        Assert.Equal(bike.Device.Id, app.Ioc.Resolve<Prefs>().ActiveErgometerDeviceId);

        devices.TestBleCommand.Execute(null);
        var test = await app.WaitForAsync<TestRunningViewModel>(t => t.TestSucceeded);
        test.AbortCommand.Execute(null);

        devices.NewPulsmesserDeviceCommand.Execute(null);
        finder = await app.WaitForAsync<DeviceFinderViewModel>(f => f.Devices.Count == 1);
        finder.SelectedDevice = finder.Devices[0];
        finder.SelectCommand.Execute(null);
        var strap = await WaitAsync(() => devices.PulsmesserDevices!.FirstOrDefault(r => r.IsActive));
        Assert.Equal(DeviceConnectionType.BleHrs, strap.Device.ConnectionType);

        devices.TestBlePulsmesserCommand.Execute(null);
        test = await app.WaitForAsync<TestRunningViewModel>(t => t.TestSucceeded);
        test.AbortCommand.Execute(null);

        // Presence is shown only while the view is active, so deactivating it clears the strap's
        // flag at once.
        devices.OnViewActivated();
        await WaitAsync(() => strap.IsPresent ? strap : null);
        devices.OnViewDeactivated();
        Assert.False(strap.IsPresent);
    }

    [Fact]
    public async Task Free_training_connects_the_ftms_bike_and_the_heart_rate_strap()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("ble.db", "ben");
        await ActivateAsync(app, DeviceConnectionType.Ble, FtmsBike);
        await ActivateAsync(app, DeviceConnectionType.BleHrs, HeartRateStrap);

        shell.NewFreePracticeCommand.Execute(null);
        // The reading combines cadence from the bike with pulse from the strap, so it needs both
        // devices active.
        var training = await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData is { Cadence: 90, Pulse: > 0 });
        Assert.InRange(training.ErgoData!.Pulse, 110, 130);
        Assert.False(training.ShowSimulator);
        training.UseGearshifter = true;
        await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData is { Power: > 0 } d && d.Power == d.TargetPower);
        await CloseAfterPollAsync(app, training);
    }

    [Fact]
    public async Task Free_training_reconnects_the_bike_after_a_lost_link()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("ble.db", "ben");
        await ActivateAsync(app, DeviceConnectionType.Ble, FtmsBike);
        shell.NewFreePracticeCommand.Execute(null);
        var training = await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgoData is { Cadence: 90 });
        var outOfRange = app.PathOf("out-of-range");
        Environment.SetEnvironmentVariable("BLE_STUB_OUT_OF_RANGE", outOfRange);
        try
        {
            File.WriteAllText(outOfRange, "SIM FTMS Bike\n");
            await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => t.ErgometerConnectionLost);
            // Once the file is gone, the bike counts as in range again and the training must
            // reconnect by itself.
            File.Delete(outOfRange);
            await app.WaitForAsync<FreiesTrainingWindowViewModel>(t => !t.ErgometerConnectionLost && t.ErgoData is { Cadence: 90 });
        }
        finally
        {
            // With the variable cleared, every simulated peripheral counts as in range again.
            Environment.SetEnvironmentVariable("BLE_STUB_OUT_OF_RANGE", null);
            await CloseAfterPollAsync(app, training);
        }
    }

    [Fact]
    public async Task Bike_asks_again_for_the_control_another_app_took()
    {
        var scanner = new BleFtmsScanner(NullLogger<BleFtmsScanner>.Instance);
        var ergometer = new BleFtmsErgometer(NullLogger<BleFtmsErgometer>.Instance);
        var otherApp = new BleFtmsErgometer(NullLogger<BleFtmsErgometer>.Instance);
        Assert.True(await ergometer.EstablishConnectionAsync(FtmsBike, scanner, CancellationToken.None));
        try
        {
            // A second ergometer connects and closes, leaving the bike's control with neither; the
            // first must regain control before its target power takes effect.
            Assert.True(await otherApp.EstablishConnectionAsync(FtmsBike, scanner, CancellationToken.None));
            otherApp.CloseConnection();
            // Each poll writes 150 W again, so the wait ends once the bike reports 150 W at 90
            // rpm.
            await WaitAsync(() => ergometer.SendAndReceive(150) is { Power: 150, Frequency: 90 } d ? d : null);
        }
        finally
        {
            ergometer.CloseConnection();
        }
    }

    [Fact]
    public async Task Train_on_the_tacx_trainer()
    {
        using var app = new CoreApp();
        var ergometer = app.Ioc.Resolve<BleFtmsErgometer>();
        await app.Navigation.Navigate<ConnectToErgometerViewModel, ErgometerConnectionRequest>(
            new ErgometerConnectionRequest(ergometer) { BleAddress = TacxTrainer }).WaitAsync(TimeSpan.FromSeconds(20));
        try
        {
            ergometer.SendAndReceive(220);
            var data = await WaitAsync(() => ergometer.Receive() is { Power: 220 } d ? d : null);
            Assert.Equal(90, data.Frequency);
        }
        finally
        {
            ergometer.CloseConnection();
        }
    }

    [Fact]
    public async Task Target_power_is_clamped_to_the_power_range_of_the_bike()
    {
        var ergometer = new BleFtmsErgometer(NullLogger<BleFtmsErgometer>.Instance);
        Assert.True(await ergometer.EstablishConnectionAsync(FtmsBike, new BleFtmsScanner(NullLogger<BleFtmsScanner>.Instance), CancellationToken.None));
        try
        {
            Assert.Equal(new PowerRange(0, 2000, 1), ergometer.PowerRange);
            var (min, max, increment) = ergometer.PowerRange!;
            // Minus 40 W is raised to the range's minimum of 0.
            Assert.Equal(0, ErgometerSpeedCalculator.ClampAndRoundPower(-40, min, max, increment));
            // 2500 W is clamped to the maximum of 2000, which the bike then reports.
            ergometer.SendAndReceive(ErgometerSpeedCalculator.ClampAndRoundPower(2500, min, max, increment));
            await WaitAsync(() => ergometer.Receive() is { Power: 2000, Frequency: 90 } d ? d : null);
        }
        finally
        {
            ergometer.CloseConnection();
        }
        // Target power frames clamp as well: 5000 W gives the frame of MaxTargetPower and −10 W
        // that of 0.
        Assert.Equal(TacxFecProtocol.TargetPowerFrame(TacxFecProtocol.MaxTargetPower), TacxFecProtocol.TargetPowerFrame(5000));
        Assert.Equal(TacxFecProtocol.TargetPowerFrame(0), TacxFecProtocol.TargetPowerFrame(-10));
    }

    [Theory]
    [InlineData("0000 0000", 0, 0, 0)]
    [InlineData("4400 E803 B400 C800", 200, 90, 0)]
    [InlineData("4000 0000 38FF", -200, 0, 0)]
    [InlineData("4400 E803 B400", 0, 90, 0)]
    [InlineData("FF03 0000 B500 0000 000000 0000 FA00 0000 0000000000 8C", 250, 90, 140)]
    public void Indoor_bike_data_with_and_without_optional_fields(string hex, int power, int cadence, int pulse)
    {
        var data = new BleFtmsErgometer(NullLogger<BleFtmsErgometer>.Instance).ParseIndoorBikeData(Buffer(hex))!;
        Assert.Equal((power, cadence, pulse), (data.Power, data.Frequency, data.Pulse));
    }

    [Theory]
    [InlineData("0648", 72, true)]
    [InlineData("0450", 80, false)]
    [InlineData("002A", 42, null)]
    [InlineData("012C01", 300, null)]
    [InlineData("012C", null, null)]
    [InlineData("06", null, null)]
    public void Heart_rate_measurement_with_8_and_16_bit_values(string hex, int? pulse, bool? contact)
    {
        Assert.Equal(pulse, BlePulsmesser.ParseHeartRate(Buffer(hex), out var seen));
        Assert.Equal(contact, seen);
    }

    [Fact]
    public void Control_point_results_other_than_success()
    {
        // A reply not starting with the response code 0x80 is no response; 0x80, 0x05, 0x03 is the
        // reply to op code 0x05 with result 0x03.
        Assert.Null(FtmsControlProtocol.ParseResponse([0x05, 0x00, 0x01]));
        Assert.Equal(new FtmsResponse(0x05, 0x03), FtmsControlProtocol.ParseResponse([0x80, 0x05, 0x03]));
        // Result 0x01 grants control; no reply, 0x02 or 0x03 lets the connect assume control; 0x04
        // and 0x05 refuse it.
        Assert.Equal([RequestControlOutcome.Granted, RequestControlOutcome.Assume, RequestControlOutcome.Assume, RequestControlOutcome.Assume,
                RequestControlOutcome.Refused, RequestControlOutcome.Refused],
            new byte?[] { 0x01, null, 0x02, 0x03, 0x04, 0x05 }.Select(FtmsControlProtocol.ClassifyRequestControl));
        var timeout = TimeSpan.FromSeconds(10);
        // A refusal is retried only while the time spent is below the timeout; reaching it fails.
        Assert.Equal(ConnectStep.Retry, FtmsControlProtocol.NextConnectStep(RequestControlOutcome.Refused, TimeSpan.FromSeconds(9), timeout));
        Assert.Equal(ConnectStep.Fail, FtmsControlProtocol.NextConnectStep(RequestControlOutcome.Refused, timeout, timeout));
        Assert.Equal(ConnectStep.ConnectedAssumed, FtmsControlProtocol.NextConnectStep(RequestControlOutcome.Assume, timeout, timeout));

        var clock = new Clock();
        var gate = new ControlGate(clock);
        // An invalid-parameter result is ignored and writes go on; control-not-permitted stops
        // writes until control is recovered.
        Assert.Equal(TargetPowerOutcome.Ignored, gate.OnTargetPowerResult(FtmsControlProtocol.ResultInvalidParameter));
        Assert.True(gate.ShouldWrite());
        Assert.Equal(TargetPowerOutcome.ControlLost, gate.OnTargetPowerResult(FtmsControlProtocol.ResultControlNotPermitted));
        Assert.False(gate.ShouldWrite());
        // Only one recovery may run at a time; EndRecovery reports true only when the last allowed
        // attempt ends without a grant.
        for (var attempt = 1; attempt <= ControlGate.MaxRecoveryAttempts; attempt++)
        {
            Assert.True(gate.TryBeginRecovery());
            Assert.False(gate.TryBeginRecovery());
            Assert.Equal(attempt == ControlGate.MaxRecoveryAttempts, gate.EndRecovery(RequestControlOutcome.Assume));
        }
        // After the allowed attempts, recovery waits until RecoveryPause has passed on the clock.
        Assert.False(gate.TryBeginRecovery());
        clock.Now += ControlGate.RecoveryPause;
        Assert.True(gate.TryBeginRecovery());
        gate.EndRecovery(RequestControlOutcome.Granted);
        Assert.Equal(ControlState.Granted, gate.State);
        // After a grant, an op-code-not-supported result stops writing for good.
        Assert.Equal(TargetPowerOutcome.Unsupported, gate.OnTargetPowerResult(FtmsControlProtocol.ResultOpCodeNotSupported));
        Assert.False(gate.ShouldWrite());
    }

    [Fact]
    public void Fe_c_pages_over_ble()
    {
        byte[] general = TacxFecProtocol.BuildFrame(TacxFecProtocol.BroadcastData, [16, 25, 8, 30, 0x10, 0x27, 0xFF, 0x34]);
        // Page 25: power 0x012C = 300 from byte 5 and the low nibble of byte 6, cadence 90, state
        // 3 from 0x30.
        byte[] trainer = TacxFecProtocol.BuildFrame(TacxFecProtocol.AcknowledgedData, [25, 7, 90, 0, 0, 0x2C, 0x01, 0x30]);
        // Cadence 0xFF and power 0xFFF mark unknown values and parse as null.
        byte[] unknown = TacxFecProtocol.BuildFrame(TacxFecProtocol.BroadcastData, [25, 7, 0xFF, 0, 0, 0xFF, 0x0F, 0x30]);
        // Page 71 carries the last command 49, sequence 3 and status 2, then the command data.
        byte[] status = TacxFecProtocol.BuildFrame(TacxFecProtocol.BroadcastData, [71, 49, 3, 2, 0xFF, 0xFF, 0xE8, 0x03]);
        Assert.Equal(new TacxGeneralFeData(25, 36, null, 3), TacxFecProtocol.ParseFrame(general));
        Assert.Equal(new TacxTrainerData(300, 90, 0, 3), TacxFecProtocol.ParseFrame(trainer));
        Assert.Equal(new TacxTrainerData(null, null, 0, 3), TacxFecProtocol.ParseFrame(unknown));
        Assert.Equal(new TacxCommandStatus(49, 2, 3), TacxFecProtocol.ParseFrame(status));
        // Flipping one bit of the checksum drops the frame, and so does an unknown page such as
        // 80.
        Assert.Null(TacxFecProtocol.ParseFrame([.. general[..12], (byte)(general[12] ^ 1)]));
        Assert.Null(TacxFecProtocol.ParseFrame(TacxFecProtocol.BuildFrame(TacxFecProtocol.BroadcastData, [80, 0, 0, 0, 0, 0, 0, 0])));
        // The frame is sync, length 9, acknowledged message 0x4F, channel 5, page 0x31 (49), and
        // 0x03E8 = 1000 quarter watts for 250 W, then the XOR checksum.
        Assert.Equal("A4094F0531FFFFFFFFFFE803C2", Convert.ToHexString(TacxFecProtocol.TargetPowerFrame(250)));

        var reader = new TacxFecProtocol.FrameReader();
        // Bytes before the sync are skipped, and the first five bytes of a frame are held until
        // the rest arrives; the next chunk completes it and carries a whole second frame.
        Assert.Empty(reader.Add([0x00, 0x13, .. general[..5]]));
        Assert.Equal([general, trainer], reader.Add([.. general[5..], .. trainer]));
    }

    private static IBuffer Buffer(string hex)
    {
        var writer = new DataWriter();
        writer.WriteBytes(Convert.FromHexString(hex.Replace(" ", "")));
        return writer.DetachBuffer();
    }

    /// <summary>
    /// Time moves only when the test sets Now, so RecoveryPause can pass without waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Saves a device of the connected user and makes it the active one of its role.</summary>
    private static async Task ActivateAsync(CoreApp app, DeviceConnectionType type, ulong address)
    {
        // A strap is saved as pulse meter and anything else as ergometer, each becoming the active
        // device of its role in the prefs.
        var context = app.Ioc.Resolve<EcContext>();
        var role = type == DeviceConnectionType.BleHrs ? DeviceRole.Pulsmesser : DeviceRole.Ergometer;
        // The address is stored as twelve hex digits, e.g. 0x00124BA93310 becomes "00124BA93310",
        // and tied to this address only.
        var device = new Device { Name = type.DisplayText, Rolle = role, ConnectionType = type, BleUseSpecificDevice = true,
            BleDeviceAddress = address.ToString("X12"), User_id = app.Ioc.Resolve<IConnectedUserAccessor>().ConnectedUserId };
        context.Device.Add(device);
        await context.SaveChangesAsync();
        var prefs = app.Ioc.Resolve<Prefs>();
        if (role == DeviceRole.Ergometer) prefs.ActiveErgometerDeviceId = device.Id;
        else prefs.ActivePulsmesserDeviceId = device.Id;
        prefs.SaveChanges();
    }

    /// <summary>
    /// Closes the training right after a poll, as the window's close waits for the poll on the WPF
    /// UI thread; the host's dispatcher runs both at once.
    /// </summary>
    private static async Task CloseAfterPollAsync(CoreApp app, FreiesTrainingWindowViewModel training)
    {
        // The handler is attached before waiting, so the next ErgoData change completes the wait;
        // none within 10 s throws a TimeoutException.
        var polled = new TaskCompletionSource();
        training.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(training.ErgoData)) polled.TrySetResult(); };
        await polled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await app.Navigation.Close(training);
    }

    /// <summary>
    /// Polls every 50 ms, 300 times, so it gives up after about 15 s with a TimeoutException.
    /// </summary>
    private static async Task<T> WaitAsync<T>(Func<T?> value) where T : class
    {
        for (var waited = 0; waited < 300; waited++)
        {
            if (value() is { } shown) return shown;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// The same wait for value types, where the lambda returns a nullable struct and null means not
    /// yet.
    /// </summary>
    private static async Task<T> WaitAsync<T>(Func<T?> value) where T : struct
    {
        for (var waited = 0; waited < 300; waited++)
        {
            if (value() is { } shown) return shown;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
