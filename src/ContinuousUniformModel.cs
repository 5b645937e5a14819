using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System;
using Tooler;

namespace DFN3DModel
{
    /// <summary>
    /// Uniform between Min = Mean - RelMin and Max = Mean + RelMax. U does the sampling, and
    /// samples are clamped to Min and Max.
    /// </summary>
    public class ContinuousUniformModel : IUnivariateDistributionModel
    {
        #region Constructor

        /// <summary>
        /// E.g. mean 5, relmin 2 and relmax 3 give the interval [3, 8].
        /// </summary>
        public ContinuousUniformModel(double mean, double relmin, double relmax)
        {
            Mean = mean;
            RelMin = relmin;
            RelMax = relmax;
            Min = mean - relmin;
            Max = mean + relmax;
            U = new ContinuousUniform(Min, Max);
        }
        #endregion
        #region Properties

        public ContinuousUniform U { get; private set; }

        public UnivariateDistributionType Type { get { return UnivariateDistributionType.UNIFORM; } }
        public string FileLabel { get { return "ContinuousUniform"; } }
        /// <summary>
        /// The mean or average of the ContinuousUniform distribution.
        /// </summary>
        public double Mean { get; private set; }
        /// <summary>
        /// The standard deviation of the distribution.
        /// </summary>
        public double StdDev { get { return U.StdDev; } }
        /// <summary>
        /// The minimum of the ContinuousUniform distribution.
        /// </summary>
        public double Min { get; private set; }
        /// <summary>
        /// The maximum of the ContinuousUniform distribution.
        /// </summary>
        public double Max { get; private set; }
        /// <summary>
        /// The user specified relative minimum value from the mean.
        /// </summary>
        public double RelMin { get; private set; }
        /// <summary>
        /// The user specified relative maximum value from the mean.
        /// </summary>
        public double RelMax { get; private set; }

        #endregion
        #region Methods

        /// <summary>
        /// Change the mean of the ContinuousUniform.
        /// </summary>
        public void UpdateMean(double m) {
            Mean = m;
            Min = m - RelMin;
            Max = m + RelMax;
            // When the bounds cross, U keeps its previous bounds while Min and Max already hold
            // the new values.
            if (Min > Max) return;
            U = new ContinuousUniform(Min, Max);
        }
        public void UpdateStdDev(double a)
        {
            ;
        }
        /// <summary>
        /// Change the minimum of the ContinuousUniform.
        /// </summary>
        public void UpdateMin(double min) {
            Min = min;
            if (Min > Max) return;
            // Takes the upper bound from Max, not U, since U is stale after a crossed update.
            U = new ContinuousUniform(min, Max);
        }
        /// <summary>
        /// Change the maximum of the ContinuousUniform.
        /// </summary>
        public void UpdateMax(double max) {
            Max = max;
            if (Min > Max) return;
            U = new ContinuousUniform(Min, max);
        }
        /// <summary>
        /// Change the minimum of the ContinuousUniform with
        /// a value relative to the mean.
        /// </summary>
        public void UpdateRelativeMin(double relmin) {
            // RelMin is stored here because UpdateMin changes only the absolute bound.
            RelMin = relmin;
            double min = Mean - relmin;
            UpdateMin(min);
        }
        /// <summary>
        /// Change the maximum of the ContinuousUniform with
        /// a value relative to the mean.
        /// </summary>
        public void UpdateRelativeMax(double relmax)
        {
            RelMax = relmax;
            double max = Mean + relmax;
            UpdateMax(max);
        }
        /// <summary>
        /// Is the ContinuousUniform valid?
        /// </summary>
        public bool IsValid()
        {
            // Checks U's bounds, which can differ from Min and Max after a crossed update.
            return ContinuousUniform.IsValidParameterSet(U.LowerBound, U.UpperBound);
        }

        public double GetTruncatedSample()
        {
            var s = U.Sample();
            return TruncateValue(s);
        }

        public double[] GetTruncatedSamples(int n)
        {
            if (n < 1) return new double[0];
            double[] samples = new double[n];
            U.Samples(samples);
            // The clamp uses Min and Max, not U's bounds. If Min exceeds Max, every sample becomes
            // Max.
            return samples.Select(s => TruncateValue(s)).ToArray();
        }

        public void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            var mean = xData.Item("Mean", 3.0);
            var lowerBound = xData.Item("LowerBound", 0.1);
            var upperBound = xData.Item("UpperBound", 1d);
            var relmin = xData.Item("RelMin", 2.0);
            var relmax = xData.Item("RelMax", 2.0);
            // Bounds are restored as written, not recomputed from Mean and the relative values.
            U = new ContinuousUniform(lowerBound, upperBound);
            Mean = mean;
            Min = lowerBound;
            Max = upperBound;
            RelMin = relmin;
            RelMax = relmax;
        }

        public RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            xData.Item("Mean", Mean);
            xData.Item("LowerBound", Min);
            xData.Item("UpperBound", Max);
            xData.Item("RelMin", RelMin);
            xData.Item("RelMax", RelMax);
            return xData;
        }

        #endregion

        private double TruncateValue(double s)
        {
            return Math.Min(Math.Max(Min, s), Max);
        }
    }
}
