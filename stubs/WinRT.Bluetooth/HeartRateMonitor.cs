// Simulated heart-rate strap behind the Windows Runtime Bluetooth stand-in (Heart Rate Service
// 0x180D): it notifies a Heart Rate Measurement once a second, flags 0x06 (8-bit value, skin contact
// supported and detected) and a pulse that rises and falls slowly between 110 and 130 bpm.
using static Windows.Devices.Bluetooth.SimulatedRadio;

namespace Windows.Devices.Bluetooth;

internal sealed class HeartRateMonitor() : SimulatedPeripheral(0xF3_4C_2A_91_5E_07, BluetoothAddressType.Random, "SIM HRM", AssignedNumber(0x180D), TimeSpan.FromSeconds(1))
{
    private static readonly Guid Measurement = AssignedNumber(0x2A37);
    private const byte ContactSupportedAndDetected = 0x06;
    private int reports;

    public override IReadOnlyDictionary<Guid, GattProperty> Characteristics { get; } = new Dictionary<Guid, GattProperty>
    {
        [Measurement] = GattProperty.Notify,
    };

    protected override void Report()
    {
        lock (StateLock)
        {
            var pulse = 120 + (int)Math.Round(10 * Math.Sin(reports++ * Math.PI / 30));
            Notify(Measurement, [ContactSupportedAndDetected, (byte)pulse]);
        }
    }

    protected override void Reset() => reports = 0;
}
