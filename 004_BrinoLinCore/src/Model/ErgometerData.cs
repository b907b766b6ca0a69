/*
 * Mutable snapshot of ergometer values: elapsed time, speed, gear, distance, height, incline,
 * cadence, pulse, power, calories, running averages and targets; it holds no logic, so keeping
 * fields consistent is up to whoever fills it.
 */
namespace BrinoLin.Core.Model
{
    public class ErgometerData
    {
        public TimeSpan Time { get; set; }

        public decimal Speed { get; set; }

        public bool IsFreilauf { get; set; }

        public int Gear { get; set; }

        public decimal Distance { get; set; }

        public decimal DistanceLeft { get; set; }

        public int Height { get; set; }

        public decimal Steigung { get; set; }

        public int Cadence { get; set; }

        public int Pulse { get; set; }

        public bool PulseLost { get; set; }

        public int Power { get; set; }

        public int PowerActual { get; set; }

        public int Calories { get; set; }

        /// <summary>
        /// The averages use decimal, so fractional means survive while live Pulse, Power and
        /// Cadence are whole ints.
        /// </summary>
        public decimal AverageSpeed { get; set; }

        public decimal AveragePulse { get; set; }

        public decimal AveragePower { get; set; }

        public decimal AverageCadence { get; set; }

        public int TargetPower { get; set; }

        public int TargetPulse { get; set; }
    }
}
