using System;

namespace BrinoLin.Core.Model
{
    /// <summary>
    /// Feedback controller that adjusts the ergometer power to hold a given heart rate,
    /// for both bike and cross-trainer. The power is only changed once per adjusting
    /// interval (20 seconds by default).
    /// </summary>
    public class PulseProfileControl
    {
        public int AdjustInterval { get; set; } = 20;
        private DateTime? lastAdjusted = null;
        private int? lastPulse = null;
        private decimal? heldPower = null;

        public PulseProfileControl(int? startingPower = null)
        {
            if (startingPower > 0)
            {
                heldPower = startingPower;
            }
        }

        /// <summary>
        /// Returns the power to set. Between adjustments it keeps returning the last adjusted
        /// power, or actualPower if there was none.
        /// </summary>
        public decimal AdjustPower(int actualPower, int actualPulse, int givenPulse)
        {
            decimal retValue = heldPower ?? actualPower;
            // A pulse of 0 means no reading; givenPulse must be positive because it is a divisor.
            if (actualPulse == 0 || givenPulse <= 0)
            {
                // There is no usable heart rate to analyse, so nothing is adjusted and
                // the next adjusting interval keeps its fixed schedule.
                return retValue;
            }
            // Only set on the first valid reading, so the first trend term is zero.
            lastPulse ??= actualPulse;

            if (lastAdjusted == null)
            {
                // Start value (1st call)
                lastAdjusted = DateTime.Now;
                return retValue;
            }

            var timeSpan = (DateTime.Now - lastAdjusted.Value).TotalSeconds;
            if (timeSpan < AdjustInterval)
            {
                return retValue;
            }

            lastAdjusted = DateTime.Now;
            // Proportional term: a pulse 10 % above target gives 0.9 × actualPower. The rise since
            // the last adjustment is then taken off, so a climbing pulse is damped early.
            retValue = (2 - (decimal)actualPulse / givenPulse) * actualPower;
            var pulseBalance = (decimal)(actualPulse - lastPulse.Value) / givenPulse * actualPower;
            retValue -= pulseBalance;
            lastPulse = actualPulse;
            heldPower = retValue;
            return retValue;
        }
    }
}
