using System;

namespace Dravidor.Business
{
    public static class GeometryHelper
    {
        /// <summary>
        /// Brings an angle in radians into 0..2π, e.g. -π/2 gives 3π/2.
        /// </summary>
        public static double Radians2PI(double angle)
        {
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        /// <summary>
        /// Both bounds are widened by the tolerance.
        /// </summary>
        public static bool IsInRange(double value, double min, double max, double tolerance)
        {
            return value >= min - tolerance && value <= max + tolerance;
        }

        /// <summary>
        /// Rounds to the nearest multiple of the tolerance.
        /// </summary>
        public static double Round(double value, double tolerance)
        {
            return Math.Round(value / tolerance) * tolerance;
        }

        public static bool IsEqualToZero(this double value, double tolerance = 1e-10)
        {
            return Math.Abs(value) <= tolerance;
        }
    }
}
