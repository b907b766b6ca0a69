/*
 * Physics formulas for a simulated ergometer, with speeds in m/s, slopes in percent and power in
 * watts. CalculateBikeSpeed solves the steady-state power equation for speed, and
 * CalculateBikePower is its inverse. CalculateNextBikeSpeed and CalculateCoastingBikeSpeed advance
 * the speed one step from the power surplus. The gear methods turn a gear number into a target
 * power: a linear base plus a scaled climbing bonus, then rounding and clamping in
 * ClampAndRoundPower.
 */
using System;

namespace BrinoLin.Core.Model
{
    public static class ErgometerSpeedCalculator
    {
        // Simulated bike weight in kg.
        private const int BikeWeight = 10;

        // Air density in kg/m³.
        private static readonly decimal Rho = new decimal(-732299711, 1512207740, 652737627, false, 28);

        // Gravitational acceleration in m/s².
        private static readonly decimal G = 9.81M;

        /// <summary>
        /// Solves cwA·Rho/2·v³ + fb·v − power = 0 for v with Cardano's formula; a and b are the
        /// usual R and Q terms of the depressed cubic. Example: power 0 on the flat gives a = 0 and
        /// R2 = b³ &gt; 0, so the two cube roots cancel and the speed is 0.
        /// </summary>
        public static decimal CalculateBikeSpeed(int power, int userWeight, decimal cr, decimal cwA, decimal steigung)
        {
            // The slope in percent becomes an angle: 10 % gives atan(0.1), about 5.7°.
            var alpha = Math.Atan( ((double)steigung) / 100);
            // Rolling resistance plus the slope's share of the weight force for rider plus bike;
            // on a descent the sine term is negative and can make fb negative.
            var fb = (userWeight + BikeWeight) * 9.81M * (cr * (decimal)Math.Cos(alpha) + (decimal)Math.Sin(alpha));
            var a = 3M * power / (3M * cwA * Rho);
            var b = 2M * fb / (3M * cwA * Rho);
            var n = (double)a;
            var q = (double)b;
            var R2 = Math.Pow(n, 2) + Math.Pow(q, 3);
            var result = 0.0;
            if (R2 > 0.0)
            {
                var A1 = n + Math.Sqrt(R2);
                var B1 = n - Math.Sqrt(R2);
                // Math.Pow returns NaN for a negative base with a fractional exponent, so the cube
                // root of a negative B1 is taken as −cbrt(−B1).
                if (B1 >= 0)
                {
                    result = Math.Pow(A1, 1.0 / 3) + Math.Pow(B1, 1.0 / 3);
                }
                else
                {
                    result = Math.Pow(A1, 1.0 / 3) - Math.Pow(-B1, 1.0 / 3);
                }
            }
            else
            {
                // Three-real-roots case (R2 ≤ 0), which needs a negative b, i.e. a descent steep
                // enough to make fb negative; uses the trigonometric form of the root.
                result = 2 * Math.Sqrt(-q) * Math.Cos(1.0 / 3 * Math.Acos(n / Math.Sqrt(Math.Pow(-q, 3))));
            }
            return (decimal)result;
        }


        private static decimal CalculateBikePower(decimal speed, int userWeight, decimal cr, decimal cwA, decimal steigung)
        {
            var alpha = Math.Atan(((double)steigung) / 100);
            var fb = (userWeight + BikeWeight) * 9.81M * (cr * (decimal)Math.Cos(alpha) + (decimal)Math.Sin(alpha));
            // Power to hold the speed: aerodynamic drag term (∝ v²) plus fb, times v.
            return speed * (cwA * Rho * (decimal)Math.Pow((double)speed, 2) / 2 + fb);
        }

        public static decimal CalculateNextBikeSpeed(int powerActual, int cadence, decimal lastSpeed, int userWeight, decimal cr, decimal cwA, decimal steigung)
        {
            decimal nextSpeed = lastSpeed;
            decimal additionalPower = CalculateBikePower(nextSpeed, userWeight, cr, cwA, steigung);
            var powerBalance = powerActual - additionalPower;
            // The steady-state speed for the rider's power caps acceleration below; with no
            // cadence it is 0, so deceleration has no floor above zero.
            decimal returnMaxSpeeds = cadence > 0 ? CalculateBikeSpeed(powerActual, userWeight, cr, cwA, steigung) : 0M;

            var squareSpeed = (double)lastSpeed * (double)lastSpeed;
            // The power surplus counts as the energy of one step: v² grows by 2·ΔE/m. Example: 70
            // kg rider (m = 80), 5 m/s and a surplus of 40 W give √(25 + 1) ≈ 5.10 m/s.
            var addSquareSpeed = 2 * (double)powerBalance * 1.0 / (BikeWeight + userWeight);
            // Math.Max stops a large deficit from producing the square root of a negative number.
            nextSpeed = (decimal)Math.Sqrt(Math.Max(0.0, squareSpeed + addSquareSpeed));
            if (powerBalance > 0)
            {
                nextSpeed = Math.Min(returnMaxSpeeds, nextSpeed);
            }
            else
            {
                nextSpeed = Math.Max(returnMaxSpeeds, nextSpeed);
            }
            return nextSpeed;
        }

        // Coasting (no pedalling): the power needed to hold the last speed is taken
        // from the kinetic energy, with m = BikeWeight + userWeight. Returns 0 once
        // the bike has come to a stop.
        public static decimal CalculateCoastingBikeSpeed(decimal lastSpeed, int userWeight, decimal cr, decimal cwA, decimal steigung)
        {
            decimal P = -CalculateBikePower(lastSpeed, userWeight, cr, cwA, steigung);
            var squareSpeed = (double)lastSpeed * (double)lastSpeed;
            var addSquareSpeed = 2 * (double)P * 1.0 / (BikeWeight + userWeight);
            return (decimal)Math.Sqrt(Math.Max(0.0, squareSpeed + addSquareSpeed));
        }

        public static decimal CalculateCrosstrainerSpeed(int power, int userWeight, decimal efficiencyFactor, decimal steigung)
        {
            // step1 is the flat speed, step2 the speed with the climbing force added to the
            // denominator. At slope 0 both are equal.
            var step1 = (power / (3.942 * userWeight * (double)efficiencyFactor / (100)));
            var step2 = (power / (3.942 * userWeight * (double)efficiencyFactor / (100) + userWeight * 9.81 *
                Math.Sin(Math.Atan(Math.Abs((double)steigung) / 100))));
            // On a descent the uphill slowdown is mirrored into a speed-up: 2·step1 − step2
            // exceeds step1 by as much as step2 falls below it.
            return (steigung > 0 ? (decimal)step2 : (decimal)(2 * step1 - step2));
        }

        // The gear-to-power mapping shared by all ergometers: a linear skeleton
        // over the gear, plus (on a climb) a physics bonus derived from the speed
        // reached with the base power on the flat. The result is in watts —
        // unclamped; clamping is applied by the callers.
        public static int CalculateGearBasePower(int gear, int basePowerWatt, int stepWatt)
        {
            return basePowerWatt + (gear - 1) * stepWatt;
        }

        /// <summary>
        /// A descent returns the linear base only. Otherwise the bonus is the extra power needed to
        /// hold, on the slope, the flat speed reached with basePowerWatt, scaled by
        /// realityFactorPercent. Example: gear 3, base 100 and step 20 give 140 W before the bonus.
        /// </summary>
        public static decimal CalculateBikeGearPowerRaw(int gear, int basePowerWatt, int stepWatt, int realityFactorPercent,
            int userWeight, decimal cr, decimal cwA, decimal steigung)
        {
            int basePower = CalculateGearBasePower(gear, basePowerWatt, stepWatt);
            if (steigung < 0)
            {
                return basePower;
            }
            var speedBefore = CalculateBikeSpeed(basePowerWatt, userWeight, cr, cwA, 0);
            var realityAdd = CalculateBikePower(speedBefore, userWeight, cr, cwA, steigung) - basePowerWatt;
            return basePower + realityAdd * (realityFactorPercent / 100M);
        }

        // Combines the per-gear physics bonus with the speed ceiling and the
        // output rounding/clamping. lastSpeed is the speed from the previous
        // step.
        public static (int power, bool isZero) CalculateBikeGearPower(int gear, int cadence, int basePowerWatt, int stepWatt,
            int realityFactorPercent, int maxBikeSpeedKmh, decimal lastSpeed,
            int userWeight, decimal cr, decimal cwA, decimal steigung,
            int powerMin, int powerMax, int powerIncrement)
        {
            // The speed ceiling is in km/h and is divided by 3.6 to compare in m/s; above it, or
            // without pedalling, the target power is zero.
            if (cadence == 0 || lastSpeed > maxBikeSpeedKmh / 3.6M)
            {
                return (0, true);
            }
            var power = CalculateBikeGearPowerRaw(gear, basePowerWatt, stepWatt, realityFactorPercent,
                userWeight, cr, cwA, steigung);
            return (ClampAndRoundPower(power, powerMin, powerMax, powerIncrement), false);
        }

        public static decimal CalculateCrosstrainerGearPowerRaw(int gear, int basePowerWatt, int stepWatt, int realityFactorPercent,
            int userWeight, decimal efficiencyFactor, decimal steigung)
        {
            int basePower = CalculateGearBasePower(gear, basePowerWatt, stepWatt);
            if (steigung < 0)
            {
                return basePower;
            }
            // Same flat speed formula as step1 in CalculateCrosstrainerSpeed, evaluated at the
            // base power.
            var measuredSpeed = basePowerWatt / (3.942M * userWeight * efficiencyFactor / 100);
            // Climbing power is weight·g·sin(angle)·speed, using the rider's weight only.
            var climbBonus = (decimal)(userWeight * 9.81 * Math.Sin(Math.Atan((double)steigung / 100)) * (double)measuredSpeed);
            return basePower + climbBonus * (realityFactorPercent / 100M);
        }

        // Combines the per-gear physics bonus with the output
        // rounding/clamping for the crosstrainer.
        public static (int power, bool isZero) CalculateCrosstrainerGearPower(int gear, int cadence, int basePowerWatt, int stepWatt,
            int realityFactorPercent,
            int userWeight, decimal efficiencyFactor, decimal steigung,
            int powerMin, int powerMax, int powerIncrement)
        {
            if (cadence == 0)
            {
                return (0, true);
            }
            var power = CalculateCrosstrainerGearPowerRaw(gear, basePowerWatt, stepWatt, realityFactorPercent,
                userWeight, efficiencyFactor, steigung);
            return (ClampAndRoundPower(power, powerMin, powerMax, powerIncrement), false);
        }

        public static int ClampAndRoundPower(decimal power, int powerMin, int powerMax, int powerIncrement)
        {
            // Rounds to a multiple of powerIncrement, then clamps. Example: 137 W with increment 5
            // gives 27.4 → 27 → 135. Decimal Math.Round rounds midpoints to even, and an increment
            // of 0 throws DivideByZeroException.
            return (int)Math.Clamp(Math.Round(power / powerIncrement) * powerIncrement, powerMin, powerMax);
        }
    }
}
