/*
 * Tests that build fracture networks with the Baecher, Parallel, cross-jointed and Veneziano
 * generators inside a DFNSetModel and check the geometry they produce. The checks cover fracture
 * counts, clipping to the set's box, orientation, shape, spacing, and how properties are grouped
 * for export. The helpers read geometry back: Pieces splits a model's merged mesh into one mesh
 * per fracture, and Normal and Area work from the triangles of each piece. The last tests resize,
 * clone and export a whole set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using DFN3DModel;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using Xunit;

namespace DFN3DModel.Tests
{
    public class GenerationTests
    {
        /// <summary>
        /// The box corners are null, and the asserts below expect a default box from 0 to 10 on
        /// every axis, so 1000 m³.
        /// </summary>
        internal static DFNSetModel NewSet() { return new DFNSetModel("Set", "P1", Color.Red, null, null); }

        internal static IEnumerable<Point3D> VerticesOf(DFNModel m) { return m.Geometry.SelectMany(e => e.Vertices); }

        internal static bool Inside(Point3D p, double lo, double hi)
        {
            // This tolerance lets points that lie exactly on a clipped face pass despite rounding.
            const double e = 1e-9;
            return p.X >= lo - e && p.Y >= lo - e && p.Z >= lo - e && p.X <= hi + e && p.Y <= hi + e && p.Z <= hi + e;
        }

        /// <summary>
        /// Gives the unit normal from the cross product of two edges that start at V1. Its sign
        /// follows the triangle's winding, so callers compare only absolute values.
        /// </summary>
        private static Vector3D Normal(Mesh m, IndexTriangle t)
        {
            var a = m.Vertices[t.V1];
            var n = Vector3D.Cross(m.Vertices[t.V2] - a, m.Vertices[t.V3] - a);
            n.Normalize();
            return n;
        }

        /// <summary>
        /// Sums half the cross-product length of each triangle. For example, the triangle (0,0,0),
        /// (1,0,0), (0,1,0) has a cross product of length 1, so its area is 0.5.
        /// </summary>
        private static double Area(Mesh m)
        {
            return m.Triangles.Sum(t => Vector3D.Cross(m.Vertices[t.V2] - m.Vertices[t.V1], m.Vertices[t.V3] - m.Vertices[t.V1]).Length / 2);
        }

        /// <summary>The fractures of a model's merged mesh, one piece each.</summary>
        private static Mesh[] Pieces(DFNModel m) { return ((Mesh)m.Geometry.Single()).SplitDisjoint(); }

        [Fact]
        public void Baecher_P30_Gives200FracturesClippedToTheBox()
        {
            var set = NewSet();
            var b = new BaecherDFNModel(set, "B");
            set.AddDFN(b);

            // The constructor together with AddDFN is expected to build the geometry without a
            // refresh call.
            Assert.Equal(200, b.NumberOfJoints);
            Assert.All(VerticesOf(b), p => Assert.True(Inside(p, 0, 10)));
            Assert.True(Inside(b.BoxMin, 0, 10) && Inside(b.BoxMax, 0, 10));
            // The set's one tuple must wrap the model's own Geometry[0] object and carry the set's
            // property "P1".
            var t = Assert.Single(b.GetTessellatedEntities());
            Assert.Equal("P1", t.Item2);
            Assert.Same(b.Geometry[0], t.Item1);
        }

        [Fact]
        public void Baecher_P32_DerivesTheCountFromTheMeanFractureArea()
        {
            var b = new BaecherDFNModel(NewSet(), "B") { FractureFreqType = FractureFrequencyType.P32_FractureIntensity, P32FractureIntensity = 0.2 };
            b.RefreshGeometry();
            // 1000 m³ × 0.2 m²/m³ over a mean area of 2 × 2 m².
            Assert.Equal(50, b.NumberOfJoints);
            // The density is worked back from the count: 50 fractures in 1000 m³ give 0.05.
            Assert.Equal(0.05, b.P30FractureDensity, 12);
        }

        [Theory]
        [InlineData(60)]
        [InlineData(20)]
        public void Baecher_Fisher_SpreadsDipsAboutTheMeanDip(double meanDip)
        {
            var b = new BaecherDFNModel(NewSet(), "B") { OrientationDistType = OrientationDistributionType.FISHER, FisherK = 200, MeanDip = meanDip };
            b.RefreshGeometry();
            // Dip is acos|n.Z| in degrees, so a flipped normal gives the same dip. For example,
            // the normal (0,0,1) gives 0° and a horizontal normal gives 90°.
            var dips = Pieces(b).Select(m => Utility.RadToDeg(Math.Acos(Math.Abs(Normal(m, m.Triangles[0]).Z)))).ToList();
            Assert.InRange(dips.Average(), meanDip - 4, meanDip + 4);
            // A spread of more than 1° shows that the orientations are sampled and not all set to
            // the mean.
            Assert.True(dips.Max() - dips.Min() > 1);
        }

        [Fact]
        public void Baecher_Fisher_ZeroConcentration_SpreadsDipsOverTheSphere()
        {
            var b = new BaecherDFNModel(NewSet(), "B") { OrientationDistType = OrientationDistributionType.FISHER, FisherK = 0 };
            // Generation with zero concentration must finish within 30 seconds; Wait returns false
            // if it does not.
            Assert.True(Task.Run(b.RefreshGeometry).Wait(TimeSpan.FromSeconds(30)));
            var dips = Pieces(b).Select(m => Utility.RadToDeg(Math.Acos(Math.Abs(Normal(m, m.Triangles[0]).Z)))).ToList();
            // An orientation spread over the sphere must reach both near-flat dips (below 20°) and
            // steep ones (above 70°).
            Assert.True(dips.Min() < 20 && dips.Max() > 70);
        }

        [Theory]
        [InlineData(ShapeType.CIRCLE)]
        [InlineData(ShapeType.ELLIPSE)]
        public void Baecher_RoundShapes_GiveFracturesOfManyVertices(ShapeType shape)
        {
            var b = new BaecherDFNModel(NewSet(), "B") { Shape = shape };
            b.UpdateGeometry();
            // Only pieces lying at least 1e-6 inside the box are kept, because a piece cut by a
            // box face gets straight edges.
            var whole = Pieces(b).Where(m => m.Vertices.All(p => Inside(p, 1e-6, 10 - 1e-6))).ToList();
            Assert.NotEmpty(whole);
            foreach (var m in whole)
            {
                // Vertices are made distinct by coordinates, in case the mesh lists one position
                // more than once.
                var pts = m.Vertices.GroupBy(p => (p.X, p.Y, p.Z)).Select(g => g.First()).ToList();
                Assert.True(pts.Count > 4);
                if (shape == ShapeType.CIRCLE)
                {
                    // The centroid of the distinct vertices is used as the centre, and the test
                    // expects every vertex to be within 1e-9 of the same distance from it.
                    var c = new Point3D(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
                    var r = pts.Select(p => Point3D.Distance(p, c)).ToList();
                    Assert.True(r.Max() - r.Min() < 1e-9);
                }
            }
        }

        [Fact]
        public void Baecher_Clone_OnAnotherSet_KeepsTheSourceFractures()
        {
            var b = new BaecherDFNModel(NewSet(), "B");
            var other = NewSet();
            // The clone must match the source's count and vertex order even though it belongs to
            // another set.
            var clone = (BaecherDFNModel)b.Clone(other);
            Assert.Equal(b.NumberOfJoints, clone.NumberOfJoints);
            Assert.Equal(VerticesOf(b).Select(p => (p.X, p.Y, p.Z)), VerticesOf(clone).Select(p => (p.X, p.Y, p.Z)));

            // The clone's own samples rebuild the same fractures.
            clone.UpdateGeometry();
            Assert.Equal(VerticesOf(b).Select(p => (p.X, p.Y, p.Z)), VerticesOf(clone).Select(p => (p.X, p.Y, p.Z)));
        }

        [Fact]
        public void Parallel_Default_IsInfinitePlanesSpacedAlongTheDipNormal()
        {
            var set = NewSet();
            var p = new ParallelDFNModel(set, "P");
            // The default Parallel orientation is expected to have this normal, from a dip of 45
            // and a dip direction of 90.
            var normal = new DipDipDirectionPlaneModel { Dip = 45, DipDirection = 90 }.DipDipDirToNormal();
            var pieces = Pieces(p);
            Assert.Equal(p.NumberOfJoints, pieces.Length);
            Assert.True(pieces.Length >= 4);

            var offsets = new List<double>();
            foreach (var m in pieces)
            {
                // An absolute dot product above 1 − 1e-9 accepts a normal pointing either way
                // along the dip normal.
                Assert.All(m.Triangles, t => Assert.True(Math.Abs(Vector3D.Dot(Normal(m, t), normal)) > 1 - 1e-9));
                // A section of the box: every vertex lies on a face.
                Assert.All(m.Vertices, v => Assert.Contains(new[] { v.X, v.Y, v.Z }, c => Math.Abs(c) < 1e-9 || Math.Abs(c - 10) < 1e-9));
                // Records each plane's signed distance from the origin along the normal. Once
                // sorted, neighbours must differ by exactly Spacing; for example, offsets 1, 3 and
                // 5 fit a spacing of 2.
                offsets.Add(Vector3D.Dot(normal, m.Vertices[0] - Point3D.Origin));
            }
            offsets.Sort();
            for (int i = 1; i < offsets.Count; i++)
                Assert.Equal(p.Spacing, offsets[i] - offsets[i - 1], 9);
        }

        [Fact]
        public void Parallel_ZeroSpacing_GivesNoPlanes()
        {
            var p = new ParallelDFNModel(NewSet(), "P") { Spacing = 0 };
            // A zero spacing must finish within 30 seconds and produce no planes.
            Assert.True(Task.Run(p.RefreshGeometry).Wait(TimeSpan.FromSeconds(30)));
            Assert.Empty(p.Geometry);
        }

        [Fact]
        public void Parallel_FinitePlanes_AreQuadsLaidWithPersistenceGaps()
        {
            var p = new ParallelDFNModel(NewSet(), "P") { IsInfinitePlane = false };
            p.RefreshGeometry();
            // Whole quads have an area of exactly Dimension1 × Dimension2, and pieces cut by the
            // box are smaller.
            var full = Pieces(p).Where(m => Math.Abs(Area(m) - p.Dimension1 * p.Dimension2) < 1e-9).ToList();
            Assert.True(full.Count > 10);
            Assert.All(Pieces(p), m => Assert.True(Area(m) <= p.Dimension1 * p.Dimension2 + 1e-9));

            // Whole quads on one plane sit on a lattice of Dimension / Persistence = 2.5 steps.
            var q0 = full[0];
            // Vertices 1 and 3 are taken as the neighbours of vertex 0, so e1 and e2 run along two
            // edges of the quad and their cross product is the plane normal.
            var e1 = q0.Vertices[1] - q0.Vertices[0]; e1.Normalize();
            var e2 = q0.Vertices[3] - q0.Vertices[0]; e2.Normalize();
            var n = Vector3D.Cross(e1, e2);
            var samePlane = full.Where(m => Math.Abs(Vector3D.Dot(n, m.Vertices[0] - q0.Vertices[0])) < 1e-9).ToList();
            Assert.True(samePlane.Count > 1);
            foreach (var m in samePlane)
            {
                var d = m.Vertices[0] - q0.Vertices[0];
                // The displacement of each quad along both edges, divided by 2.5, must be a whole
                // number. For example, 7.5 / 2.5 = 3.
                foreach (var step in new[] { Vector3D.Dot(d, e1) / 2.5, Vector3D.Dot(d, e2) / 2.5 })
                    Assert.Equal(Math.Round(step), step, 9);
            }
        }

        [Fact]
        public void Parallel_StochasticDimensions_TakeTheirSizesFromTheDistributions()
        {
            var p = new ParallelDFNModel(NewSet(), "P") { IsInfinitePlane = false, IsDimensionStochastic = true };
            // With type NONE the sizes come out fixed, so each whole quad is 3 × 1.5 = 4.5 and any
            // clipped piece is smaller.
            p.Dimension1_DM.AddOrSet(UnivariateDistributionType.NONE, new UnivariateParameters(3, 1, 1, 1));
            p.Dimension2_DM.AddOrSet(UnivariateDistributionType.NONE, new UnivariateParameters(1.5, 1, 1, 1));
            p.RefreshGeometry();
            var areas = Pieces(p).Select(Area).ToList();
            Assert.Contains(areas, a => Math.Abs(a - 4.5) < 1e-9);
            Assert.All(areas, a => Assert.True(a <= 4.5 + 1e-9));
        }

        [Fact]
        public void CrossJointed_HasEveryPart_AndGroupsThemByPropertyID()
        {
            var c = new CrossJointedDFNModel(NewSet(), "C");
            // One mesh is expected for each of the bedding part and the two cross joints.
            Assert.Equal(3, c.Geometry.Count);
            // Each joint is classified once, so no part repeats a triangle.
            foreach (Mesh m in c.Geometry)
                Assert.Equal(m.Triangles.Length, m.Triangles.Select(t => m.Vertices[t.V1] + ";" + m.Vertices[t.V2] + ";" + m.Vertices[t.V3]).Distinct().Count());
            Assert.Equal(111, c.GetAppliedPropertyCombination());
            // All three parts share P1, so a single exported entity lists all three part types in
            // this order.
            Assert.Equal(new[] { DFNModel.DFNPartType.BEDDING, DFNModel.DFNPartType.CROSSJOINT1, DFNModel.DFNPartType.CROSSJOINT2 },
                Assert.Single(c.GetTessellatedEntities()).Item3);

            c.SetCrossJ1Property("P2", Color.Blue);
            c.SetCrossJ2Property("P3", Color.Green);
            Assert.Equal(123, c.GetAppliedPropertyCombination());
            // The colours are asserted only after UpdateProperties; each part then takes its own
            // property's colour, byEntity.
            c.UpdateProperties();
            Assert.Equal(new[] { (colorMethodType.byEntity, Color.Red), (colorMethodType.byEntity, Color.Blue), (colorMethodType.byEntity, Color.Green) },
                c.Geometry.Select(g => (g.ColorMethod, g.Color)));
            var parts = c.GetTessellatedEntities();
            // With three distinct properties there is one exported entity per part, in the order
            // bedding, joint 1, joint 2.
            Assert.Equal(new[] { "P1", "P2", "P3" }, parts.Select(t => t.Item2));
            // Bedding is horizontal; the cross joints stand across X and across Y.
            var axes = new[] { Vector3D.AxisZ, Vector3D.AxisX, Vector3D.AxisY };
            // Each part's triangles are checked against the axis at the same index: Z for bedding,
            // then X, then Y.
            for (int i = 0; i < 3; i++)
                Assert.All(parts[i].Item1.Triangles, t => Assert.True(Math.Abs(Vector3D.Dot(Normal(parts[i].Item1, t), axes[i])) > 1 - 1e-9));
            Assert.True(c.NumberOfJoints >= 3);

            c.SetCrossJ2Property("P1", Color.Red);
            Assert.Equal(121, c.GetAppliedPropertyCombination());
            // Once joint 2 shares P1 with the bedding, the two are exported together, leaving the
            // groups P1 and P2.
            Assert.Equal(new[] { "P1", "P2" }, c.GetTessellatedEntities().Select(t => t.Item2));
            c.SetCrossJ2Property("P2", Color.Blue);
            Assert.Equal(122, c.GetAppliedPropertyCombination());
            c.SetCrossJ1Property("P1", Color.Red);
            Assert.Equal(112, c.GetAppliedPropertyCombination());
            Assert.Equal(2, c.GetTessellatedEntities().Count);
        }

        [Fact]
        public void CrossJointed_BeddingPlanes_FollowTheBoxMinimumZ()
        {
            // Builds a set whose box starts at z0, makes all three spacings fixed with NONE, and
            // returns the distinct bedding heights measured from z0 and rounded to 6 decimals.
            IEnumerable<double> BeddingHeights(double z0)
            {
                var set = new DFNSetModel("Set", "P1", Color.Red, new Point3D(0, 0, z0), new Point3D(20, 20, z0 + 11));
                var c = new CrossJointedDFNModel(set, "C");
                foreach (var dm in new[] { c.Bedding_DM, c.CrossJoint1_DM, c.CrossJoint2_DM })
                    dm.ChangeDistributionType(UnivariateDistributionType.NONE);
                c.RefreshGeometry();
                return c.Geometry[0].Vertices.Select(p => Math.Round(p.Z - z0, 6)).Distinct().OrderBy(h => h);
            }

            var atZero = BeddingHeights(0).ToList();
            Assert.Equal(1.652, atZero[0], 3);
            // Moving the base up by 2.5 must give the same relative heights, starting 1.652 above
            // the base, so the bedding is laid from the box's minimum Z.
            Assert.Equal(atZero, BeddingHeights(2.5));
        }

        [Fact]
        public void Set_Resize_SkipsAMemberWithoutABox()
        {
            var set = new DFNSetModel("Set", "P1", Color.Red, new Point3D(1, 1, 1), new Point3D(1, 1, 1));
            set.AddDFN(new VenezianoDFNModel(set, "V"));
            // Resizing with clipping to a box of zero size must leave the Veneziano member with no
            // geometry and raise no error.
            set.SetBoundingBox(new Point3D(1, 1, 1), new Point3D(1, 1, 1), true);
            Assert.Empty(set.DFNItems[0].Geometry);
        }

        [Fact]
        public void Set_ResizeCloneAndExport()
        {
            var set = NewSet();
            set.AddDFN(new BaecherDFNModel(set, "B"));
            set.AddDFN(new ParallelDFNModel(set, "P"));
            set.AddDFN(new CrossJointedDFNModel(set, "C"));

            set.SetBoundingBox(new Point3D(2, 2, 2), new Point3D(8, 8, 8), true);
            Assert.All(set.DFNItems, m => Assert.All(VerticesOf(m), p => Assert.True(Inside(p, 2, 8))));
            // Clipping to the box from 2 to 8 removes fractures, so fewer than the default 200
            // remain.
            Assert.True(set.DFNItems[0].NumberOfJoints < 200);

            set.SetBoundingBox(new Point3D(-5, -5, -5), new Point3D(15, 15, 15), false);
            Assert.False(set.ClipDFNsToBoundingBox);
            var b = set.DFNItems[0];
            // The box from −5 to 15 holds 20³ = 8000 m³. At the same 0.2 per m³ given by 200
            // fractures in 1000 m³, that is 1600 fractures, some of which reach outside the box
            // because clipping is off.
            Assert.Equal(1600, b.NumberOfJoints);
            Assert.Contains(VerticesOf(b), p => !Inside(p, -5, 15));
            set.DoClipToBoundingBox();
            Assert.All(set.DFNItems, m => Assert.All(VerticesOf(m), p => Assert.True(Inside(p, -5, 15))));

            b.SetDFNProperty("P9", Color.Blue);
            b.UpdateProperties();
            Assert.Equal(Color.Blue, b.Geometry[0].Color);

            // true keeps the IDs of the set and its members, while false gives new IDs everywhere
            // but the same vertex counts.
            var same = new DFNSetModel(set, true);
            var fresh = new DFNSetModel(set, false);
            Assert.Equal(set.ID, same.ID);
            Assert.Equal(set.DFNItems.Select(m => m.ID), same.DFNItems.Select(m => m.ID));
            Assert.NotEqual(set.ID, fresh.ID);
            Assert.Empty(set.DFNItems.Select(m => m.ID).Intersect(fresh.DFNItems.Select(m => m.ID)));
            Assert.Equal(set.DFNItems.Select(m => VerticesOf(m).Count()), fresh.DFNItems.Select(m => VerticesOf(m).Count()));

            var export = set.GetTessellatedEntities(new Point3D(-5, -5, -5), new Point3D(15, 15, 15));
            // The export gives one entity per member, with the new property P9 on the Baecher
            // member only, and it turns clipping back on.
            Assert.Equal(new[] { "P9", "P1", "P1" }, export.Select(t => t.Item2));
            Assert.True(set.ClipDFNsToBoundingBox);

            // Exporting with a different box is expected to move the set's box to it and leave
            // clipping off.
            set.GetTessellatedEntities(new Point3D(-6, -5, -5), new Point3D(15, 15, 15));
            Assert.False(set.ClipDFNsToBoundingBox);
            Assert.Equal(-6, set.BoxMin.X);
        }
    }
}
