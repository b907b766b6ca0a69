/*
 * Defines the fixed ways a device can be connected (serial, ANT+ FE-C, BLE, ANT+ HRM and BLE
 * heart-rate service) as selection entries with a short stored code and a display text. The static
 * constructor creates each instance once. SelectionEntries finds them by reflecting over the
 * public static properties.
 */
namespace BrinoLin.Selections
{
    public class DeviceConnectionType : SelectionEntry
    {
        public static DeviceConnectionType Seriell { get; }
        public static DeviceConnectionType AntFec { get; }
        public static DeviceConnectionType Ble { get; }
        public static DeviceConnectionType AntHrm { get; }
        public static DeviceConnectionType BleHrs { get; }

        static DeviceConnectionType()
        {
            Seriell = new DeviceConnectionType("SR", "Seriell");
            AntFec = new DeviceConnectionType("AF", "ANT+ FE-C");
            Ble = new DeviceConnectionType("BL", "BLE");
            AntHrm = new DeviceConnectionType("AH", "ANT+ HRM");
            BleHrs = new DeviceConnectionType("BH", "BLE Heart-Rate-Service");
        }
        public DeviceConnectionType(string value, string displayText)
            : base(value, displayText)
        { }

        public override string SelectionName => "DeviceConnectionType";
    }
}
