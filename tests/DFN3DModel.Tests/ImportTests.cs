/*
 * Checks that OBJ, STL and DXF input is read into Eyeshot meshes shifted by an offset vector, and
 * that those meshes can back an ImportDFNModel in a set. Each test writes its input into a private
 * temporary directory and calls a DFNImport method, which returns false for input without faces.
 * Meshes are compared through their flattened coordinates. DXF input comes back as groups, and
 * their name, fracture count, colour, meshes and blocks are passed to ImportDFNModel as they are.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DFN3DModel;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using Xunit;

namespace DFN3DModel.Tests
{
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own directory, and
        /// Dispose deletes it with its contents.
        /// </summary>
        private readonly string _Dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() { Directory.Delete(_Dir, true); }

        private string Write(string name, string text)
        {
            var path = Path.Combine(_Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Flattens the vertices to x, y, z in vertex order, so two meshes compare equal only if
        /// they hold the same points in the same order.
        /// </summary>
        private static IEnumerable<double> Coordinates(Mesh m) { return m.Vertices.SelectMany(p => new[] { p.X, p.Y, p.Z }); }

        [Fact]
        public void ImportOBJ_GivesOnePlainMeshMovedByTheOffset_AndTheSetCoversIt()
        {
            // The second face mixes v/vt/vn triples with negative indices; -2 and -1 count back
            // from the last vertex read so far, naming the seventh and eighth vertices.
            var obj = Write("two.obj", "# two quads\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n" +
                                       "v 0 0 5\nv 1 0 5\nv 1 1 5\nv 0 1 5\nvn 0 0 1\nf 5/1/1 6/1/1 -2/1/1 -1/1/1\n");
            Assert.True(DFNImport.ImportOBJ(obj, new Vector3D(10, 20, 30), out var dfns));
            var m = (Mesh)Assert.Single(dfns);
            // The two quads give four triangles in one mesh named after the file, and
            // SplitDisjoint finding two parts shows the quads stay unconnected.
            Assert.Equal(4, m.Triangles.Length);
            Assert.Equal(Mesh.natureType.Plain, m.NatureType);
            Assert.Equal("two.obj", m.LayerName);
            Assert.Equal(new[] { 10.0, 20, 30, 11, 20, 30 }, Coordinates(m).Take(6));
            Assert.Equal(2, m.SplitDisjoint().Length);

            var set = GenerationTests.NewSet();
            var imp = new ImportDFNModel(set, "I", dfns, null, 2, "P4", Color.Orange);
            set.AddDFN(imp);
            // The model takes the joint count, property ID and colour as given, and its box runs
            // from the offset to the offset plus (1, 1, 5).
            Assert.Equal((2, "P4", Color.Orange), (imp.NumberOfJoints, imp.DFNPropertyID, imp.Geometry[0].Color));
            // The box becomes the union of the members' boxes.
            Assert.Equal("10, 20, 30 / 11, 21, 35", set.BoxMin + " / " + set.BoxMax);
        }

        [Fact]
        public void ImportSTL_ReadsAsciiAndBinaryToTheSameMesh()
        {
            // Both triangles are built once and written in both encodings; 1.5 and 2.25 are exact
            // in single precision, so the text and binary readings give equal numbers.
            var tris = new[] { new float[] { 0, 0, 0, 1, 0, 0, 1, 1, 0 }, new float[] { 0, 0, 2, 1.5f, 0, 2, 0, 2.25f, 2 } };
            var ascii = "solid s\n" + string.Concat(tris.Select(t => "facet normal 0 0 1\nouter loop\n" +
                string.Concat(Enumerable.Range(0, 3).Select(k => $"vertex {t[3 * k]} {t[3 * k + 1]} {t[3 * k + 2]}\n")) + "endloop\nendfacet\n")) + "endsolid s\n";
            var bin = new MemoryStream();
            // Binary STL layout: an 80-byte header, a uint32 triangle count, then for each
            // triangle twelve floats (normal, then three corners) and a uint16 attribute word.
            // MemoryStream.ToArray still works after the writer closes the stream.
            using (var w = new BinaryWriter(bin))
            {
                w.Write(new byte[80]);
                w.Write((uint)tris.Length);
                foreach (var t in tris)
                {
                    foreach (var f in new float[] { 0, 0, 1 }.Concat(t)) w.Write(f);
                    w.Write((ushort)0);
                }
            }
            var binPath = Path.Combine(_Dir, "b.stl");
            File.WriteAllBytes(binPath, bin.ToArray());

            Assert.True(DFNImport.ImportSTL(Write("a.stl", ascii), new Vector3D(0, 0, 1), out var a));
            Assert.True(DFNImport.ImportSTL(binPath, new Vector3D(0, 0, 1), out var b));
            var (ma, mb) = ((Mesh)Assert.Single(a), (Mesh)Assert.Single(b));
            Assert.Equal(Coordinates(ma), Coordinates(mb));
            Assert.Equal(ma.Triangles.Select(t => (t.V1, t.V2, t.V3)), mb.Triangles.Select(t => (t.V1, t.V2, t.V3)));
            Assert.Equal(2, ma.Triangles.Length);
            // Vertices are kept per triangle in file order, so index 3 is the first corner of the
            // second triangle: z 2 plus the offset's 1.
            Assert.Equal(3, ma.Vertices[3].Z);
        }

        /// <summary>
        /// Builds one DXF 3DFACE, a unit square from x0 to x0 + 1 in x and 0 to 1 in y at height z.
        /// Any colour text must be whole group-code lines ending in a newline, because it is
        /// spliced in just before code 10.
        /// </summary>
        private static string Face(string layer, double z, double x0, string colour = "")
        {
            return $"0\n3DFACE\n8\n{layer}\n{colour}10\n{x0}\n20\n0\n30\n{z}\n11\n{x0 + 1}\n21\n0\n31\n{z}\n" +
                   $"12\n{x0 + 1}\n22\n1\n32\n{z}\n13\n{x0}\n23\n1\n33\n{z}\n";
        }

        [Fact]
        public void ImportDXF_GroupsFacesByLayerAndColour()
        {
            // Joints has layer colour 1 and Faults has 5. Joints gets two faces in its layer
            // colour and one at z 3 that overrides it with colour 3, plus an INSERT of the
            // bounding-box block that adds nothing to its fracture count.
            var dxf = "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n0\nLAYER\n2\nJoints\n62\n1\n0\nLAYER\n2\nFaults\n62\n5\n0\nENDTAB\n0\nENDSEC\n" +
                      "0\nSECTION\n2\nENTITIES\n" + Face("Joints", 0, 0) + Face("Joints", 0, 5) + Face("Joints", 3, 0, "62\n3\n") +
                      Face("Faults", 6, 0) + $"0\nINSERT\n8\nJoints\n2\n{DFNSetModel.BoundingBoxBlockName}\n10\n0\n20\n0\n30\n0\n0\nENDSEC\n0\nEOF\n";
            Assert.True(DFNImport.ImportDXFDWG(Write("d.dxf", dxf), new Vector3D(0, 0, 1), out var groups));

            // Faces that share a layer but not a colour form a second group, named with a " 1"
            // suffix.
            Assert.Equal(new[] { ("Joints", 2, Color.FromArgb(255, 255, 0, 0)), ("Joints 1", 1, Color.FromArgb(255, 0, 255, 0)), ("Faults", 1, Color.FromArgb(255, 0, 0, 255)) },
                groups.Select(g => (g.Name, g.NumberOfFractures, g.Colour)));
            var joints = (Mesh)Assert.Single(groups[0].MeshEntities);
            Assert.Equal((4, "Joints"), (joints.Triangles.Length, joints.LayerName));
            Assert.All(joints.Vertices, p => Assert.Equal(1, p.Z));

            var set = GenerationTests.NewSet();
            set.AddDFN(new ImportDFNModel(set, groups[2].Name, groups[2].MeshEntities, groups[2].Blocks, groups[2].NumberOfFractures, "P2", groups[2].Colour));
            Assert.Equal(7, set.BoxMax.Z);
        }

        [Fact]
        public void ImportDXF_ColoursALayerNamedLikeAMaterialWithItsAmbientColour()
        {
            // Code 90: 0xC2 in the high byte, then red 200, green 30, blue 40.
            var dxf = "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n0\nLAYER\n2\nJ\n62\n1\n0\nLAYER\n2\nK\n62\n5\n0\nENDTAB\n0\nENDSEC\n" +
                      "0\nSECTION\n2\nENTITIES\n" + Face("J", 0, 0) + Face("K", 2, 0) + "0\nENDSEC\n" +
                      $"0\nSECTION\n2\nOBJECTS\n0\nMATERIAL\n1\nJ\n90\n{0xC2C81E28u}\n0\nENDSEC\n0\nEOF\n";
            // The MATERIAL named J replaces J's layer colour 1, while K has no material and keeps
            // its layer colour 5.
            Assert.True(DFNImport.ImportDXFDWG(Write("m.dxf", dxf), new Vector3D(), out var groups));
            Assert.Equal(new[] { ("J", Color.FromArgb(255, 200, 30, 40)), ("K", Color.FromArgb(255, 0, 0, 255)) },
                groups.Select(g => (g.Name, g.Colour)));
        }

        [Fact]
        public void Import_WithoutFaces_Fails()
        {
            // Vertices without faces fail, and the out list is left empty rather than null.
            Assert.False(DFNImport.ImportOBJ(Write("v.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0\n"), new Vector3D(), out var none));
            Assert.Empty(none);
            Assert.False(DFNImport.ImportSTL(Write("e.stl", "solid e\nendsolid e\n"), new Vector3D(), out _));
            var layersOnly = "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n0\nLAYER\n2\nJoints\n62\n1\n0\nENDTAB\n0\nENDSEC\n0\nEOF\n";
            Assert.False(DFNImport.ImportDXFDWG(Write("l.dxf", layersOnly), new Vector3D(), out _));
            // The stand-in reads no DWG.
            Assert.False(DFNImport.ImportDXFDWG(Write("l.dwg", layersOnly), new Vector3D(), out _));
        }

        [Fact]
        public void IsFileType_ComparesTheExtensionExactly()
        {
            // The comparison is case-sensitive, and the extension argument must include its
            // leading dot.
            Assert.True(DFNImport.IsFileType("a/b.obj", ".obj"));
            Assert.False(DFNImport.IsFileType("a/b.OBJ", ".obj"));
            Assert.False(DFNImport.IsFileType("a/b.obj", "obj"));
        }
    }
}
