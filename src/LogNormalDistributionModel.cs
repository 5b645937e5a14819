/*
 * Models a log-normal value, set by the mean and standard deviation of the value itself, whose
 * draws are clamped into a [Min, Max] range. The MathNet LogNormal in L does the sampling and is
 * rebuilt from mean and variance when those change, while Min and Max bound each draw through
 * TruncateValue. RelMin and RelMax give the same bounds as distances below and above the mean; the
 * relative setters turn them into Min and Max, but the absolute setters leave them unchanged.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using RFC;

namespace DFN3DModel
{
    public class LogNormalDistributionModel : IUnivariateDistributionModel
    {
        public LogNormalDistributionModel(double mean, double sigma)
        {
            Mean = mean;
            StdDev = sigma;
            double variance = sigma * sigma;
            L = LogNormal.WithMeanVariance(mean, variance);

            // With only mean and sigma, the bounds sit 90% of the mean either side: mean 10 gives
            // RelMin = RelMax = 9, so Min = 1 and Max = 19.
            RelMin = 0.9 * mean;
            RelMax = RelMin;

            // define resultant minimum value
            Min = mean - RelMin;
            Max = mean + RelMax;
        }

        /// <summary>
        /// Explicit bounds replace those of the first constructor and the relative distances are
        /// worked back from them; mean 10 with bounds 2 and 30 gives RelMin 8 and RelMax 20.
        /// </summary>
        public LogNormalDistributionModel(double mean, double sigma, double minVal, double maxVal) : this(mean, sigma)
        {
            Min = minVal;
            Max = maxVal;

            RelMin = mean - minVal;
            RelMax = maxVal - mean;
        }

        public UnivariateDistributionType Type { get { return UnivariateDistributionType.LOGNORMAL; } }
        public LogNormal L { get; private set; }
        public string FileLabel { get { return "LogNormal"; } }

        public double Mean { get; private set; }
        public double StdDev { get; private set; }

        public double Min { get; private set; }
        public double Max { get; private set; }

        public double RelMin { get; private set; }
        public double RelMax { get; private set; }

        public void UpdateMean(double mean)
        {
            Mean = mean;
            // Mean is stored even when out of range, but L is only rebuilt for a positive mean and
            // a non-negative sigma, and it keeps the variance L already has.
            if (Mean <= 0) return;
            if (StdDev < 0) return;

            L = LogNormal.WithMeanVariance(mean, L.Variance);
        }

        public void UpdateStdDev(double sigma)
        {
            StdDev = sigma;
            if (Mean <= 0) return;
            if (StdDev < 0) return;

            double variance = sigma * sigma;
            L = LogNormal.WithMeanVariance(L.Mean, variance);
        }

        public void UpdateMin(double min)
        {
            Min = min;
        }

        public void UpdateMax(double max)
        {
            Max = max;
        }

        public void UpdateRelativeMin(double relmin)
        {
            RelMin = relmin;
            // Mean 10 with relmin 4 gives Min 6; Min is not moved by later changes to Mean.
            double newmin = Mean - relmin;

            UpdateMin(newmin);
        }

        public void UpdateRelativeMax(double relmax)
        {
            RelMax = relmax;
            double newmax = Mean + relmax;

            UpdateMax(newmax);
        }

        public bool IsValid()
        {
            // Checks the parameters L was built from, plus non-negative bounds.
            return LogNormal.IsValidParameterSet(L.Mu, L.Sigma) && Min >= 0d && Max >= 0d;
        }

        public double GetTruncatedSample()
        {
            double val = L.Sample();
            return TruncateValue(val);
        }

        public double[] GetTruncatedSamples(int n)
        {
            if (n < 1) return new double[0];

            double[] samples = new double[n];
            L.Samples(samples);

            return samples.Select(s => TruncateValue(s)).ToArray();
        }

        //input
        public void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            // get items with defaults
            double mean = xData.Item("Mean", 1.0);
            double sigma = xData.Item("Sigma", 1.0);

            double minDev = xData.Item("MinDev", 0.1);
            double maxDev = xData.Item("MaxDev", 10.0);

            double relmin = xData.Item("RelMin", 3d);
            double relmax = xData.Item("RelMax", 3d);

            // convert to Log Normal distribution
            double variance = sigma * sigma;
            L = LogNormal.WithMeanVariance(mean, variance);

            Mean = mean;
            StdDev = sigma;

            // Min and Max come from their own keys rather than from RelMin and RelMax, so the two
            // pairs agree only as far as the stored values do.
            Min = minDev;
            Max = maxDev;

            RelMin = relmin;
            RelMax = relmax;
        }

        //output
        public XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            xData.Item("Mean", Mean);
            xData.Item("Sigma", StdDev);
            xData.Item("MinDev", Min);
            xData.Item("MaxDev", Max);
            xData.Item("RelMin", RelMin);
            xData.Item("RelMax", RelMax);

            return xData;
        }

        #region Private Methods

        private double TruncateValue(double s)
        {
            // Draws outside the range are clamped to the nearest bound rather than drawn again, so
            // with Min 1 and Max 19 a draw of 25 returns 19 and probability piles up at the
            // bounds.
            return Math.Min(Math.Max(Min, s), Max);
        }

        #endregion
    }
}
