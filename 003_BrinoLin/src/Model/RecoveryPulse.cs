/*
 * Entity recording a pulse value at a time for a training, plus a static grade for a pulse drop.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
//
// Diese Datei ist gedacht für POCO-Templates und kann von diesen überschrieben werden.
//

namespace BrinoLin.Model
{
    public class RecoveryPulse : Entity
    {
        /// <summary>
        /// Squares ten times the relative drop and maps it to a grade from 1 to 6. A drop from 150
        /// to 120 gives 2, squared 4, grade 2. Squares above 5 give 1, and a rise gives 6.
        /// </summary>
        public static double FitnessNote(int pulseHi, int pulseLo)
        {
            if (pulseHi < pulseLo)
                return 6;
            double note = 10.0 * (pulseHi - pulseLo) / pulseHi;
            note = Math.Pow(note, 2);
            if (note > 5)
                return 1;
            else
                return 6 - note;
        }

        public int Time
        {
            get;
            set;
        }
        public int Pulse
        {
            get;
            set;
        }
        public int Training_id
        {
            get;
            set;
        }
        [ForeignKey("Training_id")]
        public virtual Training Training
        {
            get;
            set;
        }
    }
}
