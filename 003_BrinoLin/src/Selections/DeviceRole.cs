/*
 * Defines the two device roles, training device and heart-rate monitor, as selection entries with
 * the codes "EG" and "PM". SelectionName prefixes these codes when they are stored.
 */
namespace BrinoLin.Selections
{
    public class DeviceRole : SelectionEntry
    {
        public static DeviceRole Ergometer { get; }
        public static DeviceRole Pulsmesser { get; }

        static DeviceRole()
        {
            Ergometer = new DeviceRole("EG", "Trainingsgerät");
            Pulsmesser = new DeviceRole("PM", "Pulsmesser");
        }
        public DeviceRole(string value, string displayText)
            : base(value, displayText)
        { }

        public override string SelectionName => "DeviceRole";
    }
}
