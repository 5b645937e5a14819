using MathNet.Numerics.Distributions;
using System;
using System.Linq;
using Tooler;

namespace DFN3DModel
{
    /// <summary>
    /// N is an untruncated normal. Samples outside the absolute bounds Min and Max are clamped onto
    /// them, so that probability mass collects at the bounds.
    /// </summary>
    public class NormalDistributionModel : IUnivariateDistributionModel
    {
        #region Constructor
        /// <summary>
        /// Default bounds are mean ± 3σ. The relative lower bound keeps Mean - RelMin at 0.1 or
        /// more: mean 1 and σ 1 give Min -2 but RelMin 0.9. A mean below 0.1 gives RelMin 0.
        /// </summary>
        public NormalDistributionModel(double mean, double stddev)
        {
            Mean = mean;
            StdDev = stddev;
            Min = mean - 3 * stddev;
            Max = mean + 3 * stddev;
            RelMin = UnivariateParameters.GetRelMinTruncated(mean - Min, mean);
            RelMax = UnivariateParameters.GetRelMaxTruncated(Max - mean);
            N = new Normal(mean, stddev);
        }
        /// <summary>
        /// Explicit bounds replace the ±3σ ones. RelMin is still truncated, so it need not equal
        /// Mean - Min.
        /// </summary>
        public NormalDistributionModel(double mean, double stddev, double mindev, double maxdev):this(mean, stddev)
        {
            Min = mindev;
            Max = maxdev;
            RelMin = UnivariateParameters.GetRelMinTruncated(mean-Min, mean);
            RelMax = UnivariateParameters.GetRelMaxTruncated(Max-mean);
        }
        #endregion
        #region Properties

        public Normal N { get; private set; }

        public UnivariateDistributionType Type { get { return UnivariateDistributionType.NORMAL; } }
        public string FileLabel { get { return "Normal"; } }
        public double Mean { get; private set; }
        public double StdDev { get; private set; }
        public double Min { get; private set; }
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
        /// Change the mean of the model.
        /// </summary>
        public void UpdateMean(double mu)
        {
            Mean = mu;
            // For a negative StdDev, Mean is stored but N keeps its old parameters.
            if (StdDev < 0) return;
            N = new Normal(mu, StdDev);
        }

        /// <summary>
        /// Change the standard deviation of the model.
        /// </summary>
        public void UpdateStdDev(double sigma)
        {
            StdDev = sigma;
            // For a negative sigma, StdDev holds the value while N keeps the previous one.
            if (StdDev < 0) return;
            N = new Normal(Mean, sigma);
        }
        /// <summary>
        /// Change the minimum of the model.
        /// </summary>
        public void UpdateMin(double min)
        {
            // Only the absolute bound changes. RelMin is updated only through UpdateRelativeMin,
            // and changing the mean does not move Min or Max.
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
        /// Is the Normal model valid?
        /// </summary>
        public bool IsValid()
        {
            // Also requires both bounds to be non-negative.
            return Normal.IsValidParameterSet(N.Mean, N.StdDev) && Min >= 0 && Max >= 0;
        }
        public double GetTruncatedSample()
        {
            var s = N.Sample();
            return TruncateValue(s);
        }

        public double[] GetTruncatedSamples(int n)
        {
            if (n < 1) return new double[0];
            double[] samples = new double[n];
            N.Samples(samples);
            return samples.Select(s => TruncateValue(s)).ToArray();
        }

        public void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            var mean = xData.Item("Mean", 1.0);
            var stdDev = xData.Item("Sigma", 1.0);
            var min = xData.Item("MinDev", 0.1);
            var max = xData.Item("MaxDev", 10.0);
            var relmin = xData.Item("RelMin", 3.0);
            var relmax = xData.Item("RelMax", 3.0);
            // N is rebuilt from the stored values. The relative bounds are restored as stored, not
            // recomputed.
            N = new Normal(mean, stdDev);
            Mean = mean;
            StdDev = stdDev;
            Min = min;
            Max = max;
            RelMin = relmin;
            RelMax = relmax;

        }

        public RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            xData.Item("Mean", Mean);
            xData.Item("Sigma", StdDev);
            xData.Item("MinDev", Min);
            xData.Item("MaxDev", Max);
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
