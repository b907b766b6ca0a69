/*
 * Defines the three sex choices as selection entries with the codes "M", "F" and "D", created by
 * static property initializers.
 */
namespace BrinoLin.Selections
{
    public class Sex : SelectionEntry
    {
        public static Sex Male { get; } = new Sex("M", "männlich");
        public static Sex Female { get; } = new Sex("F", "weiblich");
        public static Sex Diverse { get; } = new Sex("D", "divers");

        public Sex(string value, string displayText)
            : base(value, displayText)
        { }

        public override string SelectionName => "Sex";
    }
}
