/*
 * Plain mutable holder for a time, pulse, power and cadence reading, plus a ShowTime flag.
 */
namespace BrinoLin.Core.Model
{
    public class ErgoDataControl
    {
        public TimeSpan Time { get; set; }
        public int Pulse { get; set; }
        public int Power { get; set; }
        public int Cadence { get; set; }
        public bool ShowTime { get; set; }
    }
}
