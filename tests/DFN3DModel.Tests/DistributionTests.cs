/*
 * Tests for DistributionModels, which keeps one stored univariate model per distribution type with
 * one of them active. AddOrSet makes a type active but keeps any model already stored for it, and
 * ChangeDistributionType switches the active type, seeding a new one from the active mean. The
 * tests also check that the copy constructor gives an independent model, that truncated samples
 * lie inside [Min, Max], how the uniform model handles bound updates, and an XML save and load
 * through a temporary file. Each theory runs once for every type in AllTypes.
 */
using System;
using System.IO;
using System.Linq;
using DFN3DModel;
using RFC;
using Xunit;

namespace DFN3DModel.Tests
{
    public class DistributionTests
    {
        /// <summary>
        /// Feeds every Theory, so each check runs for all five types, NONE included.
        /// </summary>
        public static TheoryData<UnivariateDistributionType> AllTypes = new TheoryData<UnivariateDistributionType>
        {
            UnivariateDistributionType.NONE, UnivariateDistributionType.UNIFORM, UnivariateDistributionType.NORMAL,
            UnivariateDistributionType.EXPONENTIAL, UnivariateDistributionType.LOGNORMAL
        };

        /// <summary>
        /// Returns a type sure to differ from t: NORMAL for UNIFORM and UNIFORM for every other
        /// type. Tests use it to start from, or switch to, a type other than the one under test.
        /// </summary>
        private static UnivariateDistributionType Other(UnivariateDistributionType t)
        {
            return t == UnivariateDistributionType.UNIFORM ? UnivariateDistributionType.NORMAL : UnivariateDistributionType.UNIFORM;
        }

        [Theory, MemberData(nameof(AllTypes))]
        public void AddOrSet_ActivatesTheType_AndNeverOverwritesAStoredModel(UnivariateDistributionType t)
        {
            // Starting on the other type means the first AddOrSet has to add t rather than update
            // an existing model.
            var dm = new DistributionModels(Other(t), new UnivariateParameters());
            dm.AddOrSet(t, new UnivariateParameters(4, 0.5, 1, 2));
            var first = dm.Distribution;
            Assert.Equal(t, first.Type);
            Assert.Equal(4, first.Mean, 9);

            // A second AddOrSet for the same type must keep the stored instance and its mean of 4.
            // The mean of 7 passed here is expected to be ignored.
            dm.AddOrSet(t, new UnivariateParameters(7, 1, 1, 1));
            Assert.Same(first, dm.Distribution);
            Assert.Equal(4, dm.Distribution.Mean, 9);
        }

        [Theory, MemberData(nameof(AllTypes))]
        public void ChangeDistributionType_AwayAndBack_KeepsTheEarlierSettings(UnivariateDistributionType t)
        {
            var dm = new DistributionModels(t, new UnivariateParameters(5, 1, 2, 3));
            var before = dm.Distribution;
            // Min and Max are copied to locals before the switch, so the later asserts show that
            // switching away and back left the stored values unchanged.
            var (min, max) = (before.Min, before.Max);

            dm.ChangeDistributionType(Other(t));
            Assert.Equal(Other(t), dm.Distribution.Type);
            // The new type is seeded from the mean that was active.
            Assert.Equal(5, dm.Distribution.Mean, 9);

            // Switching back must return the very instance stored before, not a new model seeded
            // from the mean of 5.
            dm.ChangeDistributionType(t);
            Assert.Same(before, dm.Distribution);
            Assert.Equal(min, dm.Distribution.Min);
            Assert.Equal(max, dm.Distribution.Max);
        }

        [Theory, MemberData(nameof(AllTypes))]
        public void CopyConstructor_GivesAnIndependentModel(UnivariateDistributionType t)
        {
            var dm = new DistributionModels(t, new UnivariateParameters(5, 1, 2, 3));
            var copy = new DistributionModels(dm);
            Assert.Equal(t, copy.Distribution.Type);
            Assert.NotSame(dm.Distribution, copy.Distribution);

            // Setting the copy's mean to 9 must leave the source at 5, which shows that the two
            // share no distribution object.
            copy.Distribution.UpdateMean(9);
            Assert.Equal(5, dm.Distribution.Mean, 9);
        }

        [Theory, MemberData(nameof(AllTypes))]
        public void TruncatedSamples_AllLieWithinMinAndMax(UnivariateDistributionType t)
        {
            var d = new DistributionModels(t, new UnivariateParameters(5, 3, 1, 1)).Distribution;
            // 2000 batch samples plus one single sample give 2001 values, and every one must lie
            // in the closed range [Min, Max].
            var samples = d.GetTruncatedSamples(2000).Append(d.GetTruncatedSample()).ToArray();
            Assert.Equal(2001, samples.Length);
            Assert.All(samples, s => Assert.InRange(s, d.Min, d.Max));
            // A request for zero samples must give an empty sequence rather than throw.
            Assert.Empty(d.GetTruncatedSamples(0));
        }

        [Fact]
        public void Uniform_BoundUpdatesAfterACrossedOne_SampleTheStoredRange()
        {
            var u = new ContinuousUniformModel(5, 2, 3);
            u.UpdateMax(2);
            u.UpdateMin(1);
            Assert.Equal((1.0, 2.0), (u.U.LowerBound, u.U.UpperBound));
            // This minimum of 4 lies above the maximum of 2 set just before, yet after the next
            // call U must hold the range 4 to 6.
            u.UpdateMin(4);
            u.UpdateMax(6);
            Assert.Equal((4.0, 6.0), (u.U.LowerBound, u.U.UpperBound));
        }

        [Theory, MemberData(nameof(AllTypes))]
        public void XmlRoundTripThroughAFile_RestoresTheSelectedTypeAndItsParameters(UnivariateDistributionType t)
        {
            // dm ends up holding two models: Other(t) with mean 3 and t with mean 6, with t
            // active.
            var dm = new DistributionModels(Other(t), new UnivariateParameters(3, 0.5, 1, 1));
            dm.AddOrSet(t, new UnivariateParameters(6, 1.5, 2, 2.5));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                var root = new XObjectElement("Root", typeof(DistributionModels));
                Assert.True(new XDocumentWithMetadata().Save(path, dm.toXML(root, new XDocumentWithMetadata()), out _));

                var doc = new XDocumentWithMetadata();
                // Starts on NORMAL with default parameters, so fromXML has to replace both the
                // selected type and its values.
                var loaded = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters());
                loaded.fromXML(doc.Load(path, out var error), doc);

                // Load reports success as an empty error string.
                Assert.Equal("", error);
                var (a, b) = (dm.Distribution, loaded.Distribution);
                Assert.Equal(t, b.Type);
                Assert.Equal(new[] { a.Mean, a.StdDev, a.Min, a.Max, a.RelMin, a.RelMax },
                             new[] { b.Mean, b.StdDev, b.Min, b.Max, b.RelMin, b.RelMax });

                // Switching away must give mean 3, not the active 6, which shows that the inactive
                // model was saved and restored too.
                loaded.ChangeDistributionType(Other(t));
                Assert.Equal(3, loaded.Distribution.Mean, 9);
            }
            finally
            {
                // Runs even when an assert fails, so no temporary file is left behind.
                File.Delete(path);
            }
        }
    }
}
