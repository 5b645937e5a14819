/*
 * Draws points uniformly from an axis-aligned box by sampling x, y and z from three independent
 * continuous uniform distributions, one per axis. The box is set at construction, on copy or on
 * load from XML, and toXML writes the same six bound keys that fromXML reads.
 */
using RFC;
using devDept.Geometry;
using MathNet.Numerics.Distributions;


namespace DFN3DModel
{
    public class TriVariateUniformDistributionModel
    {
        public TriVariateUniformDistributionModel(Point3D bmin, Point3D bmax)
        {
            _X = new ContinuousUniform(bmin.X, bmax.X);
            _Y = new ContinuousUniform(bmin.Y, bmax.Y);
            _Z = new ContinuousUniform(bmin.Z, bmax.Z);
        }

        public TriVariateUniformDistributionModel(TriVariateUniformDistributionModel t)
        {
            // Builds new distributions from the other model's bounds, so the copy shares no
            // distribution object with it.
            _X = new ContinuousUniform(t._X.LowerBound, t._X.UpperBound);
            _Y = new ContinuousUniform(t._Y.LowerBound, t._Y.UpperBound);
            _Z = new ContinuousUniform(t._Z.LowerBound, t._Z.UpperBound);

        }

        public string FileLabel { get { return "TriVariateUniform"; } }

        public Point3D GetSample()
        {
            double x = _X.Sample();
            double y = _Y.Sample();
            double z = _Z.Sample();

            return new Point3D(x, y, z);
        }

        /// <summary>
        /// Each axis fills its own array in one call and the i-th values are then paired into the
        /// i-th point; n below 1 gives an empty array.
        /// </summary>
        public Point3D[] GetSamples(int n)
        {
            if (n < 1) return new Point3D[0];

            // create samples
            double[] xsamples = new double[n];
            double[] ysamples = new double[n];
            double[] zsamples = new double[n];

            _X.Samples(xsamples);
            _Y.Samples(ysamples);
            _Z.Samples(zsamples);

            // fill vector
            Point3D[] vecs = new Point3D[n];
            for (int i = 0; i < n; i++)
            {
                vecs[i] = new Point3D(xsamples[i], ysamples[i], zsamples[i]);
            }

            return vecs;
        }

        public void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            // get items with defaults
            double xlowerbound = xData.Item("XLowerBound", 0.1);
            double xupperbound = xData.Item("XUpperBound", 1.0);

            double ylowerbound = xData.Item("YLowerBound", 0.1);
            double yupperbound = xData.Item("YUpperBound", 1.0);

            double zlowerbound = xData.Item("ZLowerBound", 0.1);
            double zupperbound = xData.Item("ZUpperBound", 1.0);

            // Missing keys give 0.1 to 1.0 on every axis; the distributions are replaced, so
            // earlier bounds are dropped.
            _X = new ContinuousUniform(xlowerbound, xupperbound);
            _Y = new ContinuousUniform(ylowerbound, yupperbound);
            _Z = new ContinuousUniform(zlowerbound, zupperbound);
        }

        public XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            xData.Item("XLowerBound", _X.LowerBound);
            xData.Item("XUpperBound", _X.UpperBound);

            xData.Item("YLowerBound", _Y.LowerBound);
            xData.Item("YUpperBound", _Y.UpperBound);

            xData.Item("ZLowerBound", _Z.LowerBound);
            xData.Item("ZUpperBound", _Z.UpperBound);

            return xData;
        }

        #region PrivateMembers

        /// <summary>
        /// One distribution per axis; their bounds are the model's whole state and what toXML
        /// saves.
        /// </summary>
        private ContinuousUniform _X;
        private ContinuousUniform _Y;
        private ContinuousUniform _Z;

        #endregion
    }
}
