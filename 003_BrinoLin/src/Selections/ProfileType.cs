/*
 * Defines the three training profile kinds (topographic, pulse-controlled and power-controlled) as
 * selection entries with the codes "T", "PUC" and "POC".
 */
namespace BrinoLin.Selections
{
    public class ProfileType : SelectionEntry
    {
        public static ProfileType Topographic { get; }
        public static ProfileType PulseControlled { get; }
        public static ProfileType PowbrinoLinled { get; }

        static ProfileType()
        {
            Topographic = new ProfileType("T", "Topographisch");
            PulseControlled = new ProfileType("PUC", "Pulsgesteuert");
            PowbrinoLinled = new ProfileType("POC", "Leistungsgesteuert");
        }

        /// <summary>
        /// Protected, so only this class and its subclasses can create instances.
        /// </summary>
        protected ProfileType(string value, string displayText) : base(value, displayText)
        { }

        public override string SelectionName => "ProfileType";
    }
}
