/*
 * Carries a mean, a standard deviation and absolute and relative bounds used to seed a new
 * distribution model. Its static helpers keep the offsets non-negative and keep the mean minus the
 * lower offset at or above a tolerance. The InLimits variants go further and replace an offset
 * whose bound falls outside a given interval with the offset to that interval's edge.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DFN3DModel
{
    public class UnivariateParameters
    {
        #region Fields
        private const double _RelMinTol = 0.1;
        #endregion
        #region Properties
        public double Mean { get; private set; } = 5;
        public double StdDev { get; private set; } = 1;
        public double Min { get; private set; } = 2;
        public double Max { get; private set; } = 8;
        public double RelMin { get; private set; } = 3;
        public double RelMax { get; private set; } = 3;
        #endregion
        #region Constructor
        public UnivariateParameters() { }
        public UnivariateParameters(double mean, double stdDev, double relmin, double relmax)
        {
            Mean = mean;
            StdDev = stdDev;
            // The bounds come from the offsets: mean 5 with offsets 2 and 3 gives Min 3 and Max 8.
            Min = mean - relmin;
            Max = mean + relmax;
            RelMin = relmin;
            RelMax = relmax;
        }
        #endregion
        #region Methods
        /// <summary>
        /// check interval
        /// </summary>
        public static double GetRelMinTruncated(double relmin, double mean, double tol = _RelMinTol)
        {
            // With relmin 5 and mean 2 the result is 1.9, so the lower bound is 0.1; a mean below
            // tol gives 0 whatever relmin is.
            if (relmin < 0) return 0;
            if (mean < tol) return 0;
            return Math.Min(relmin, mean - tol);
        }
        public static double GetRelMaxTruncated(double relmax)
        {
            return relmax < 0 ? 0 : relmax;
        }

        public static double GetRelMinInLimits(double relmin, double mean, DoubleInterval limit, double tol = _RelMinTol)
        {
            double newrelmin = GetRelMinTruncated(relmin, mean, tol);
            // When the truncated bound still lies outside limit, the returned offset places the
            // bound exactly on limit.Min.
            if (!limit.IsInInterval(mean - newrelmin))
                return mean - limit.Min;

            return newrelmin;
        }

        public static double GetRelMaxInLimits(double relmax, double mean, DoubleInterval limit)
        {
            double newrelmax = GetRelMaxTruncated(relmax);
            if (!limit.IsInInterval(mean + newrelmax))
                return limit.Max - mean;

            return newrelmax;
        }
        #endregion
    }
}
