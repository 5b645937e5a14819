/*
 * Round-trips DFN sets through DFNIO. A set is saved for a project path, which writes a tool-data
 * file and an entity file at paths derived from it. The set is then loaded back into
 * StagedProject, which collects whatever LoadDFNIntoProject passes to AddToolData. The checks
 * cover member types, settings, stored samples, geometry, the box, clipping, loading with files
 * missing, and saving a set without geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DFN3DModel;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using RFC;
using Tooler;
using Xunit;

namespace DFN3DModel.Tests
{
    public class SaveLoadTests : IDisposable
    {
        private class StagedProject : ICAD3DStagedProject
        {
            public List<ToolData> Tools = new List<ToolData>();
            public void AddToolData(ToolData tool) { Tools.Add(tool); }
        }

        private readonly string _Dir = Directory.CreateTempSubdirectory().FullName;
        private string Project { get { return Path.Combine(_Dir, "model.prj"); } }

        public void Dispose() { Directory.Delete(_Dir, true); }

        private static IEnumerable<double> Coordinates(DFNModel m)
        {
            return GenerationTests.VerticesOf(m).SelectMany(p => new[] { p.X, p.Y, p.Z });
        }

        /// <summary>
        /// Fails unless exactly one tool was loaded, and that tool must be a DFNSetModel.
        /// </summary>
        private static DFNSetModel LoadOne(string project)
        {
            var p = new StagedProject();
            DFNIO.LoadDFNIntoProject(p, project);
            return (DFNSetModel)Assert.Single(p.Tools);
        }

        [Fact]
        public void SaveAndLoad_BringsBackEveryMemberType()
        {
            var set = GenerationTests.NewSet();
            var b = new BaecherDFNModel(set, "B") { FisherK = 7, MeanDip = 40 };
            b.SetDFNProperty("P5", Color.FromArgb(255, 0, 128, 0));
            var p = new ParallelDFNModel(set, "P") { IsInfinitePlane = false, Spacing = 2.5 };
            p.Dimension1_DM.ChangeDistributionType(UnivariateDistributionType.UNIFORM);
            p.RefreshGeometry();
            var c = new CrossJointedDFNModel(set, "C");
            // Short cross-joint steps give more than ten rows and columns, so sample keys need
            // their indices kept apart.
            foreach (var dm in new[] { c.CrossJoint1_DM, c.CrossJoint2_DM })
                dm.AddOrSet(UnivariateDistributionType.UNIFORM, new UnivariateParameters(0.8, 0.3, 0.3, 0.3));
            c.RefreshGeometry();
            c.SetCrossJ1Property("P2", Color.FromArgb(255, 0, 0, 255));
            var quad = new Mesh(new[] { new Point3D(1, 1, 5), new Point3D(4, 1, 5), new Point3D(4, 4, 5), new Point3D(1, 4, 5) },
                new[] { new IndexTriangle(0, 1, 2), new IndexTriangle(0, 2, 3) });
            var imp = new ImportDFNModel(set, "I", new List<Entity> { quad }, null, 1, "P7", Color.FromArgb(255, 255, 165, 0)) { FileName = "quad.obj" };
            var models = new DFNModel[] { b, p, c, imp, new VenezianoDFNModel(set, "V"), new VoronoiDFNModel(set, "W") };
            foreach (var m in models)
                set.AddDFN(m);

            // Saving reports success and leaves both files at the paths DFNIO derives from the
            // project file.
            Assert.True(DFNIO.SaveDFN(new List<ToolData> { set }, Project));
            Assert.True(File.Exists(DFNIO.GetDFNToolDataFileLocation(Project)));
            Assert.True(File.Exists(DFNIO.GetDFNEntityFileLocation(Project)));

            var loaded = LoadOne(Project);
            Assert.Equal((set.Name, set.ID, set.DefaultPropertyID, set.DefaultPropertyColor.ToArgb()),
                (loaded.Name, loaded.ID, loaded.DefaultPropertyID, loaded.DefaultPropertyColor.ToArgb()));
            Assert.Equal(set.BoxMin.ToString() + set.BoxMax, loaded.BoxMin.ToString() + loaded.BoxMax);
            // Members come back in the order they were added, with the same type, name, ID,
            // property, colour and joint count. The loop below then checks the same vertices and
            // entity colours.
            Assert.Equal(models.Select(m => (m.GetType(), m.Name, m.ID, m.DFNPropertyID, m.Colour, m.NumberOfJoints)),
                loaded.DFNItems.Select(m => (m.GetType(), m.Name, m.ID, m.DFNPropertyID, m.Colour, m.NumberOfJoints)));
            for (int i = 0; i < models.Length; i++)
            {
                Assert.Equal(Coordinates(models[i]), Coordinates(loaded.DFNItems[i]));
                Assert.Equal(models[i].Geometry.Select(e => e.Color.ToArgb()), loaded.DFNItems[i].Geometry.Select(e => e.Color.ToArgb()));
            }

            var (lb, lp, lc, li) = ((BaecherDFNModel)loaded.DFNItems[0], (ParallelDFNModel)loaded.DFNItems[1],
                (CrossJointedDFNModel)loaded.DFNItems[2], (ImportDFNModel)loaded.DFNItems[3]);
            Assert.Equal((7.0, 40.0, b.Dimension1_DM.Distribution.Mean), (lb.FisherK, lb.MeanDip, lb.Dimension1_DM.Distribution.Mean));
            Assert.Equal((false, 2.5, UnivariateDistributionType.UNIFORM), (lp.IsInfinitePlane, lp.Spacing, lp.Dimension1_DM.Distribution.Type));
            // The cross-jointed member keeps the property combination set through
            // SetCrossJ1Property, and each tessellated entity keeps its paired value and triangle
            // count.
            Assert.Equal((121, "quad.obj"), (lc.GetAppliedPropertyCombination(), li.FileName));
            Assert.Equal(c.GetTessellatedEntities().Select(t => (t.Item2, t.Item1.Triangles.Length)),
                lc.GetTessellatedEntities().Select(t => (t.Item2, t.Item1.Triangles.Length)));

            // The sample lists came back: regenerating from them gives the same fractures.
            foreach (var (m, l) in new[] { (b, lb), (p, lp), ((StochasticDFNModel)c, (StochasticDFNModel)lc) })
            {
                // Regenerating both sides and comparing coordinates checks the stored samples, not
                // just the stored geometry.
                m.UpdateGeometry();
                l.UpdateGeometry();
                Assert.Equal(Coordinates(m), Coordinates(l));
            }
            // UpdateProperties reapplies P5's green to the loaded Baecher geometry.
            lb.UpdateProperties();
            Assert.Equal(Color.FromArgb(255, 0, 128, 0).ToArgb(), lb.Geometry[0].Color.ToArgb());

            // Passing true clips the members to the new box. Only the first three, which are the
            // StochasticDFNModel ones, are checked against [2, 8].
            loaded.SetBoundingBox(new Point3D(2, 2, 2), new Point3D(8, 8, 8), true);
            Assert.All(loaded.DFNItems.Take(3), m => Assert.All(GenerationTests.VerticesOf(m), v => Assert.True(GenerationTests.Inside(v, 2, 8))));
        }

        [Fact]
        public void Load_GivesMembersTheSavedBox_SoAResizeClipsToTheNewBox()
        {
            var set = new DFNSetModel("Set", "P1", Color.Red, new Point3D(0, 0, 0), new Point3D(20, 20, 10));
            set.AddDFN(new BaecherDFNModel(set, "B"));
            set.AddDFN(new ParallelDFNModel(set, "P"));
            set.AddDFN(new CrossJointedDFNModel(set, "C"));
            Assert.True(DFNIO.SaveDFN(new List<ToolData> { set }, Project));

            var loaded = LoadOne(Project);
            // The members got the saved box of 20 by 20 by 10 on load. Shrinking it to 15, 15, 8
            // with clipping trims every vertex to the new maxima, within 1e-9, and every member
            // still has some geometry.
            loaded.SetBoundingBox(new Point3D(0, 0, 0), new Point3D(15, 15, 8), true);
            Assert.All(loaded.DFNItems, m => Assert.All(GenerationTests.VerticesOf(m),
                v => Assert.True(v.X <= 15 + 1e-9 && v.Y <= 15 + 1e-9 && v.Z <= 8 + 1e-9)));
            Assert.All(loaded.DFNItems, m => Assert.NotEmpty(m.Geometry));
        }

        [Fact]
        public void SaveLoadAndCopy_KeepClippingOff_SoAClipStillTrims()
        {
            var set = GenerationTests.NewSet();
            set.AddDFN(new BaecherDFNModel(set, "B"));
            // False sets the box without clipping, so the Baecher fractures keep vertices outside
            // [-5, 15]. Both the loaded set and the copy must keep those vertices until
            // DoClipToBoundingBox trims them.
            set.SetBoundingBox(new Point3D(-5, -5, -5), new Point3D(15, 15, 15), false);
            Assert.True(DFNIO.SaveDFN(new List<ToolData> { set }, Project));

            foreach (var other in new[] { LoadOne(Project), new DFNSetModel(set, false) })
            {
                Assert.Contains(GenerationTests.VerticesOf(other.DFNItems[0]), v => !GenerationTests.Inside(v, -5, 15));
                other.DoClipToBoundingBox();
                Assert.All(GenerationTests.VerticesOf(other.DFNItems[0]), v => Assert.True(GenerationTests.Inside(v, -5, 15)));
            }
        }

        [Fact]
        public void Load_WithoutToolData_GivesNothing_AndWithoutEntities_StillReadsTheToolData()
        {
            var project = new StagedProject();
            // Nothing has been saved yet, so loading adds no tool and the project stays empty for
            // the second load.
            DFNIO.LoadDFNIntoProject(project, Project);
            Assert.Empty(project.Tools);

            var set = GenerationTests.NewSet();
            set.AddDFN(new BaecherDFNModel(set, "B"));
            Assert.True(DFNIO.SaveDFN(new List<ToolData> { set }, Project));
            var props = Path.Combine(_Dir, "copy.xml");
            File.Copy(DFNIO.GetDFNToolDataFileLocation(Project), props);

            // The entity path points at a file that does not exist, and the tool data comes from
            // the copied file. The member's joint count, 200, is read back, but its geometry stays
            // empty.
            DFNIO.LoadDFNIntoProject(project, "", Path.Combine(_Dir, "missing"), props);
            var loaded = (DFNSetModel)Assert.Single(project.Tools);
            Assert.Equal(set.ID, loaded.ID);
            Assert.Equal(200, loaded.DFNItems.Single().NumberOfJoints);
            Assert.Empty(loaded.DFNItems.Single().Geometry);
        }

        [Fact]
        public void Save_ReturnsFalse_WhenNoMemberHasGeometry()
        {
            var set = GenerationTests.NewSet();
            set.AddDFN(new VenezianoDFNModel(set, "V"));
            // A lone Veneziano member has no geometry, so saving returns false. The tool data is
            // still written and loads back with the member.
            Assert.False(DFNIO.SaveDFN(new List<ToolData> { set }, Project));
            Assert.Equal("V", LoadOne(Project).DFNItems.Single().Name);
        }
    }
}
