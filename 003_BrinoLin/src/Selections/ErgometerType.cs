/*
 * Defines the two ergometer kinds, bicycle ergometer ("BK") and cross trainer ("CT"), as selection
 * entries created once in the static constructor.
 */
namespace BrinoLin.Selections
{
  public class ErgometerType : SelectionEntry
  {
    public static ErgometerType Fahrradergometer { get; }
    public static ErgometerType Crosstrainer { get; }

    static ErgometerType()
    {
      Fahrradergometer = new ErgometerType("BK", "Fahrradergometer");
      Crosstrainer = new ErgometerType("CT", "Crosstrainer");
    }

    public ErgometerType(string value, string displayText) : base(value, displayText)
    { }

    public override string SelectionName => "ErgometerType";
  }
}
