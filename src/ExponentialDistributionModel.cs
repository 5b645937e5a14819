/*
 * Wraps a MathNet Exponential distribution, set up by rate, with Min and Max bounds that clamp
 * every drawn sample. Mean and StdDev are read from the wrapped distribution. Min, Max, RelMin and
 * RelMax are stored apart from it and kept in step only by the relative update methods, and
 * UpdateMean changes the rate without moving the bounds. Serialization stores the rate, the bounds
 * and the relative offsets under their own keys.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Linq;
using Tooler;

namespace DFN3DModel
{
    public class ExponentialDistributionModel : IUnivariateDistributionModel
    {
        #region Constructor

        public ExponentialDistributionModel(double mean)
        {
            // A mean of zero or less falls back to rate 1; otherwise the rate is 1/mean, so mean 4
            // gives rate 0.25.
            double rate = mean <= 0 ? 1 : 1 / mean;
            E = new Exponential(rate);
            // Default bounds sit 90% of the mean on either side, so mean 10 gives Min 1 and Max
            // 19.
            RelMin = 0.9 * mean;
            RelMax = RelMin;
            Min = mean - RelMin;
            Max = mean + RelMax;
        }

        /// <summary>
        /// The min and max values give Relative min and max values.
        /// </summary>
        public ExponentialDistributionModel(double mean, double minVal, double maxVal) : this(mean)
        {
            // The explicit bounds replace the defaults. The offsets are then recomputed from them
            // and clamped, and the lower offset is limited against E.Mean: mean 2 with Min -5 and
            // Max 6 gives RelMin min(7, 1.9) = 1.9 and RelMax 4, while Min stays -5.
            Min = minVal;
            Max = maxVal;

            RelMin = mean - minVal;
            RelMax = maxVal - mean;
            RelMin = UnivariateParameters.GetRelMinTruncated(RelMin, E.Mean);
            RelMax = UnivariateParameters.GetRelMaxTruncated(RelMax);
        }


        #endregion
        #region Properties
        public UnivariateDistributionType Type { get { return UnivariateDistributionType.EXPONENTIAL; } }
        public Exponential E { get; private set; }
        public string FileLabel { get { return "Exponential"; } }
        public double Mean { get { return E.Mean; } }
        public double StdDev { get { return E.StdDev; } }
        public double Min { get; private set; }
        public double Max { get; private set; }
        public double RelMin { get; private set; }
        public double RelMax { get; private set; }
        #endregion
        #region Methods

        /// <summary>
        /// Change the mean of the exponential.
        /// </summary>
        public void UpdateMean(double mu)
        {
            // Only the rate changes; Min, Max and the offsets keep their values, so the clamp
            // window does not follow the new mean.
            double rate = mu <= 0 ? 1 : 1 / mu;
            E = new Exponential(rate);
        }
        public void UpdateStdDev(double a)
        {
            ;
        }
        /// <summary>
        /// Change the minimum of the model.
        /// </summary>
        public void UpdateMin(double min)
        {
            // Sets only the absolute bound; RelMin is not recomputed, so the two can disagree
            // until UpdateRelativeMin is called.
            Min = min;
        }
        /// <summary>
        /// Change the maximum of the model.
        /// </summary>
        public void UpdateMax(double max)
        {
            Max = max;
        }
        /// <summary>
        /// Change the minimum of the model with
        /// a value relative to the mean.
        /// </summary>
        public void UpdateRelativeMin(double relmin)
        {
            RelMin = relmin;
            // The offset is measured from E.Mean, so at rate 0.5 (mean 2) a relmin of 1.5 sets Min
            // to 0.5.
            double min = Mean - relmin;
            UpdateMin(min);
        }
        /// <summary>
        /// Change the maximum of the model with
        /// a value relative to the mean.
        /// </summary>
        public void UpdateRelativeMax(double relmax)
        {
            RelMax = relmax;
            double max = Mean + relmax;
            UpdateMax(max);
        }
        /// <summary>
        /// Is the Exponential distribution valid?
        /// </summary>
        public bool IsValid()
        {
            // Beyond a valid rate, both bounds must be non-negative, since exponential samples are
            // never below zero.
            return Exponential.IsValidParameterSet(E.Rate) && Min >= 0 && Max >= 0;
        }
        public double GetTruncatedSample()
        {
            var s = E.Sample();
            return TruncateValue(s);
        }
        public double[] GetTruncatedSamples(int n)
        {
            // An n below 1 gives an empty array rather than an error.
            if (n < 1) return new double[0];
            double[] samples = new double[n];
            E.Samples(samples);
            return samples.Select(s => TruncateValue(s)).ToArray();
        }

        public void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            // The value stored under Rate goes to the Exponential constructor as its rate,
            // matching what toXML writes from E.Rate.
            var mean = xData.Item("Rate", 1.0);
            var min = xData.Item("MinDev", 0.1);
            var max = xData.Item("MaxDev", 10.0);
            var relmin = xData.Item("RelMin", 3.0);
            var relmax = xData.Item("RelMax", 3.0);
            E = new Exponential(mean);
            Min = min;
            Max = max;
            RelMin = relmin;
            RelMax = relmax;
        }

        public RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            xData.Item("Rate", E.Rate);
            xData.Item("MinDev", Min);
            xData.Item("MaxDev", Max);
            xData.Item("RelMin", RelMin);
            xData.Item("RelMax", RelMax);

            return xData;
        }

        #endregion

        private double TruncateValue(double s)
        {
            // Clamps a sample into [Min, Max], applying the lower bound first; if Min exceeds Max,
            // the result is always Max.
            return Math.Min(Math.Max(Min, s), Max);
        }
    }


}
