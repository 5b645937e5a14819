/*
 * Exercises small numeric helpers with fixed inputs: turning dip and dip direction into a plane
 * normal, fitting an offset inside a DoubleInterval's limits, telling the interval's open and
 * closed ends apart, and sampling uniformly inside a box.
 */
using DFN3DModel;
using devDept.Geometry;
using Xunit;

namespace DFN3DModel.Tests
{
    public class OrientationAndLimitTests
    {
        [Theory]
        [InlineData(0, 0, 0, 0, 1)]
        [InlineData(90, 90, 1, 0, 0)]
        [InlineData(90, 0, 0, 1, 0)]
        public void DipDipDirToNormal_FollowsDipAndDipDirection(double dip, double dipDir, double x, double y, double z)
        {
            var n = new DipDipDirectionPlaneModel { Dip = dip, DipDirection = dipDir }.DipDipDirToNormal();
            Assert.Equal(x, n.X, 9);
            Assert.Equal(y, n.Y, 9);
            Assert.Equal(z, n.Z, 9);
        }

        [Fact]
        public void GetRelMinInLimits_KeepsAnOffsetInside_AndFallsBackToTheLimitPastIt()
        {
            var closed = new DoubleInterval(1, 10, true, true);
            var open = new DoubleInterval(1, 10, false, false);
            // 5 − 3 = 2 lies inside [1, 10], so the offset is kept unchanged; a negative offset
            // gives 0.
            Assert.Equal(3, UnivariateParameters.GetRelMinInLimits(3, 5, closed));
            // At the limit: 5 - 4 = 1 lies on the closed end.
            Assert.Equal(4, UnivariateParameters.GetRelMinInLimits(4, 5, closed));
            // Past the limit: truncated to 4.9, which leaves 0.1 below the limit, so 5 - 1 = 4.
            Assert.Equal(4, UnivariateParameters.GetRelMinInLimits(10, 5, open));
            Assert.Equal(0, UnivariateParameters.GetRelMinInLimits(-1, 5, closed));
        }

        [Fact]
        public void GetRelMaxInLimits_KeepsAnOffsetInside_AndFallsBackToTheLimitPastIt()
        {
            var closed = new DoubleInterval(0, 10, true, true);
            var open = new DoubleInterval(0, 10, true, false);
            // 5 + 5 = 10 lies on the closed end and is kept. 10 + 5 = 15 is past it, so the result
            // is the distance to the limit, 10 − 5 = 5. Likewise 5.5 + 5 is past the open end,
            // giving 10 − 5.5 = 4.5.
            Assert.Equal(5, UnivariateParameters.GetRelMaxInLimits(5, 5, closed));
            Assert.Equal(5, UnivariateParameters.GetRelMaxInLimits(10, 5, closed));
            Assert.Equal(2, UnivariateParameters.GetRelMaxInLimits(2, 5, open));
            Assert.Equal(4.5, UnivariateParameters.GetRelMaxInLimits(5, 5.5, open));
            Assert.Equal(0, UnivariateParameters.GetRelMaxInLimits(-2, 5, closed));
        }

        [Fact]
        public void DoubleInterval_TreatsOpenAndClosedEndsApart()
        {
            var i = new DoubleInterval(0, 1, true, false);
            Assert.True(i.IsInInterval(0));
            Assert.False(i.IsInInterval(1));
            Assert.True(i.IsInInterval(0.5));
            Assert.False(new DoubleInterval(0, 1, false, true).IsInInterval(0));
            Assert.True(new DoubleInterval(0, 1, false, true).IsInInterval(1));
            // When the lower bound is above the upper, even 1.5, which lies between them, counts
            // as outside.
            Assert.False(new DoubleInterval(2, 1, true, true).IsInInterval(1.5));
            Assert.Equal("[0, 1)", i.IntervalInfo());
        }

        [Fact]
        public void TriVariateUniform_SamplesLieInsideTheBox()
        {
            var min = new Point3D(-1, 2, 3);
            var max = new Point3D(4, 5, 3.5);
            // The z range is only 0.5 wide, so all 500 samples must land in a thin slab, ends
            // included.
            var samples = new TriVariateUniformDistributionModel(min, max).GetSamples(500);
            Assert.Equal(500, samples.Length);
            Assert.All(samples, p =>
            {
                Assert.InRange(p.X, min.X, max.X);
                Assert.InRange(p.Y, min.Y, max.Y);
                Assert.InRange(p.Z, min.Z, max.Z);
            });
        }
    }
}
