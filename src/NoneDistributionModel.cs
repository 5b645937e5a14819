/*
 * A degenerate distribution that always yields its single stored value. Only UpdateMean and
 * fromXML change that value; the other update methods do nothing and IsValid is always true.
 * StdDev, the bounds and the offsets are derived from the value on each read, and these derived
 * values are what DistributionModels passes on when switching away from this type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Tooler;

namespace DFN3DModel
{
    public class NoneDistributionModel : IUnivariateDistributionModel
    {
        #region Constructor

        public NoneDistributionModel(double value)
        {
            Mean = value;
        }
        #endregion
        #region Properties
        public UnivariateDistributionType Type { get { return UnivariateDistributionType.NONE; } }
        public string FileLabel { get { return "None"; } }
        public double Mean { get; private set; }
        /// <summary>
        /// Thirty percent of the mean, but never below 0.1: mean 10 gives 3, hence Min 1 and Max
        /// 19, while a mean of 0 gives 0.1.
        /// </summary>
        public double StdDev { get { return Math.Max(0.3 * Mean, 0.1); } }

        public double Min { get { return Mean - 3 * StdDev; } }
        public double Max { get { return Mean + 3 * StdDev; } }
        public double RelMin { get { return 3 * StdDev; } }
        public double RelMax { get { return 3 * StdDev; } }

        #endregion
        #region Methods
        public void UpdateMean(double v) { Mean = v; }
        public void UpdateStdDev(double a)
        {
            ;
        }
        public void UpdateMin(double a)
        {
            ;
        }
        public void UpdateMax(double a)
        {
            ;
        }
        public void UpdateRelativeMin(double a)
        {
            ;
        }
        public void UpdateRelativeMax(double a)
        {
            ;
        }
        public bool IsValid()
        {
            return true;
        }
        public double GetTruncatedSample()
        {
            return Mean;
        }
        public double[] GetTruncatedSamples(int n)
        {
            if (n < 1) return new double[0];
            // Repeats the value n times; an n below 1 gives an empty array.
            return Enumerable.Repeat(Mean, n).ToArray();
        }

        public void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            Mean = xData.Item("Value", 1.0);
        }
        public RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            xData.Item("Value", Mean);
            return xData;
        }
        #endregion
        
    }

}
