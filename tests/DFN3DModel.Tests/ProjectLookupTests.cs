/*
 * Tests the helpers that read DFN joint properties from a project's property library, the rounding
 * helper, and how DFNApplicationSettings and ControlVolume copy their data. The small project
 * class supplies a library that mixes a plain string with two InterfaceData entries.
 */
using System.Collections.Generic;
using DFN3DModel;
using devDept.Geometry;
using RFC;
using Xunit;
using MediaColor = System.Windows.Media.Color;

namespace DFN3DModel.Tests
{
    public class ProjectLookupTests
    {
        private class Project : ICAD3DProject
        {
            public IList<object> PropertyLibrary { get; } = new List<object>
            {
                "not a joint property",
                new InterfaceData { ID = "J1", Colour = MediaColor.FromArgb(255, 10, 20, 30) },
                new InterfaceData { ID = "J2", Colour = MediaColor.FromArgb(255, 40, 50, 60) }
            };
        }

        [Fact]
        public void PropertyLookups_FindAKnownID_AndFallBackToTheFirstProperty()
        {
            var project = new Project();
            // Only InterfaceData entries count as DFN properties, kept in library order, and the
            // string is skipped.
            Assert.Equal(new[] { "J1", "J2" }, AuxCADProject.GetDFNProperties(project).ConvertAll(p => p.ID));

            Assert.True(AuxCADProject.GetDFNPropertyFromID(project, "J2", out var known));
            Assert.Equal("J2", known.ID);
            // An unknown ID returns false but still hands back the first property, J1.
            Assert.False(AuxCADProject.GetDFNPropertyFromID(project, "nope", out var unknown));
            Assert.Equal("J1", unknown.ID);

            Assert.Equal(System.Drawing.Color.FromArgb(255, 40, 50, 60), AuxCADProject.GetDFNPropertyColorFromID(project, "J2"));
            // DefaultTransparency keeps red, green and blue and sets alpha to 168.
            Assert.Equal(System.Drawing.Color.FromArgb(168, 10, 20, 30), AuxCADProject.DefaultTransparency(unknown.Colour));

            // An empty library gives the models' default colour.
            project.PropertyLibrary.Clear();
            Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 255), AuxCADProject.GetDFNPropertyColorFromID(project, "J2"));
        }

        [Theory]
        [InlineData(0.125, 2, 0.13)]
        [InlineData(2.5, 0, 3)]
        [InlineData(0.124, 2, 0.12)]
        public void RoundToDecimalPlaces_RoundsHalvesUp(double d, int n, double expected)
        {
            // Midpoints round up: 0.125 gives 0.13 and 2.5 gives 3, where Math.Round's default
            // to-even rule would give 0.12 and 2.
            Assert.Equal(expected, AuxCADProject.RoundToDecimalPlaces(d, n), 12);
        }

        [Fact]
        public void UpdateLocation_KeepsItsOwnCopyOfThePoint()
        {
            var set = GenerationTests.NewSet();
            var settings = new DFNApplicationSettings(set, new Point3D(), new Stage(), new Stage(), new Dictionary<string, string>(), new List<ControlVolume>());
            var pt = new Point3D(1, 2, 3);
            settings.UpdateLocation(pt);
            pt.X = 99;
            Assert.Equal(1, settings.LocationSmCoords.X);

            var copy = new DFNApplicationSettings(settings);
            // The settings' copy constructor shares the same point instance, while ControlVolume's
            // copy gets its own MaterialNodeIDs list.
            Assert.Same(settings.LocationSmCoords, copy.LocationSmCoords);
            var cv = new ControlVolume("C", new List<string> { "M1" });
            new ControlVolume(cv).MaterialNodeIDs.Add("M2");
            Assert.Equal(new[] { "M1" }, cv.MaterialNodeIDs);
        }
    }
}
