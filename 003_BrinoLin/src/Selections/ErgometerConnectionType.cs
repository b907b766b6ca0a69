/*
 * Defines the connection types of an ergometer (serial, ANT+ FE-C and BLE FTMS) as selection
 * entries. It reuses the codes "SR", "AF" and "BL" of DeviceConnectionType, but the registry keys
 * stay distinct because each key includes the type name.
 */
namespace BrinoLin.Selections
{
    public class ErgometerConnectionType : SelectionEntry
    {
        public static ErgometerConnectionType Seriell { get; }
        public static ErgometerConnectionType AntFec { get; }
        public static ErgometerConnectionType Ble { get; }
 
        static ErgometerConnectionType()
        {
            Seriell = new ErgometerConnectionType("SR", "Seriell");
            AntFec = new ErgometerConnectionType("AF", "ANT+ FE-C");
            Ble = new ErgometerConnectionType("BL", "BLE FTMS");
        }
        public ErgometerConnectionType(string value, string displayText) : base(value, displayText)
        { }

        public override string SelectionName => "ErgometerConnectionType";
    }
}
