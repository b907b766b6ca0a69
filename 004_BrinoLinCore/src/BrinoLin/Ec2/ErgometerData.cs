/*
 * Holds one ergometer sample. The constructors set pulse, frequency, power, actual power and
 * running time, while Received, Position and Speed keep their defaults until they are assigned.
 */
using System;

namespace BrinoLin.Ec2
{
    /// <summary>
    /// Datenstruktur für Ergometer-Daten
    /// </summary>
    public class ErgometerData
    {
        /// <summary>
        /// Running time starts at TimeSpan zero here.
        /// </summary>
        public ErgometerData(int power, int frequency, int pulse, int powerActual)
            : this(default, power, frequency, pulse, powerActual)
        {
        }

        /// <summary>
        /// Pulse, Frequency and Power can only be set here; PowerActual and the other properties
        /// stay writable afterwards.
        /// </summary>
        public ErgometerData(TimeSpan runningTime, int power, int frequency, int pulse, int powerActual)
        {
            Pulse = pulse;
            Frequency = frequency;
            Power = power;
            PowerActual = powerActual;
            RunningTime = runningTime;
        }

        public TimeSpan RunningTime { get; set; }
        public DateTime Received { get; set; }

        public decimal Position { get; set; }
        public decimal Speed { get; set; }

        /// <summary>
        /// in [1/min]
        /// </summary>
        public int Pulse { get; private set; }

        /// <summary>
        /// in [cycles/min]
        /// </summary>
        public int Frequency { get; private set; }

        /// <summary>
        /// in [Watt]
        /// </summary>
        public int Power { get; private set; }

        /// <summary>
        /// in [Watt]
        /// </summary>
        public int PowerActual { get; set; }
    }
}
