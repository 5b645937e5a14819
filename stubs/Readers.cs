// Stand-in for the CAD library's file readers: OBJ, STL (ASCII and binary) and ASCII DXF, read
// into plain meshes, block references, layers, blocks and materials. DWG is binary and is not read
// by this stand-in: a .dwg file, or any file that is not ASCII DXF, gives no entities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using Color = System.Drawing.Color;

namespace devDept.Eyeshot.Translators
{
    internal static class ReaderUtil
    {
        internal static double Num(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static Entity[] OneMesh(List<Point3D> verts, List<IndexTriangle> tris)
        {
            return tris.Count == 0 ? new Entity[0] : new Entity[] { new Mesh(verts, tris, Mesh.natureType.Plain) };
        }
    }

    public class ReadOBJ
    {
        public ReadOBJ(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];

        /// <summary>
        /// One mesh of every 'v' vertex in file order and every 'f' face, fanned into triangles;
        /// a face with an index out of range is skipped. Other statements are ignored.
        /// </summary>
        public void DoWork()
        {
            var verts = new List<Point3D>();
            var tris = new List<IndexTriangle>();
            foreach (var line in File.ReadLines(FileName))
            {
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 4 && t[0] == "v")
                    verts.Add(new Point3D(ReaderUtil.Num(t[1]), ReaderUtil.Num(t[2]), ReaderUtil.Num(t[3])));
                else if (t.Length >= 4 && t[0] == "f")
                {
                    // 1-based; negative counts back from the latest vertex (-1 = last read).
                    var idx = t.Skip(1).Select(s => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture))
                        .Select(i => i > 0 ? i - 1 : i < 0 ? verts.Count + i : -1).ToArray();
                    if (idx.Any(i => i < 0 || i >= verts.Count)) continue;
                    for (int i = 1; i + 1 < idx.Length; i++)
                        tris.Add(new IndexTriangle(idx[0], idx[i], idx[i + 1]));
                }
            }
            Entities = ReaderUtil.OneMesh(verts, tris);
        }
    }

    public class ReadSTL
    {
        public ReadSTL(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];

        /// <summary>
        /// One mesh with three unwelded vertices per facet, in file order. The file is binary when
        /// its length is 84 + 50 * the facet count in its header, else ASCII ("solid" ... "vertex").
        /// </summary>
        public void DoWork()
        {
            var verts = new List<Point3D>();
            var tris = new List<IndexTriangle>();
            var bytes = File.ReadAllBytes(FileName);
            if (bytes.Length >= 84 && bytes.Length == 84 + 50L * BitConverter.ToUInt32(bytes, 80))
            {
                for (int off = 84; off < bytes.Length; off += 50)
                    for (int k = 0; k < 3; k++)
                    {
                        int o = off + 12 + 12 * k; // after the normal
                        verts.Add(new Point3D(BitConverter.ToSingle(bytes, o), BitConverter.ToSingle(bytes, o + 4), BitConverter.ToSingle(bytes, o + 8)));
                    }
            }
            else
            {
                var text = System.Text.Encoding.ASCII.GetString(bytes);
                if (!text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase)) return;
                var t = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var loop = new List<Point3D>();
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i].Equals("vertex", StringComparison.OrdinalIgnoreCase) && i + 3 < t.Length)
                    {
                        loop.Add(new Point3D(ReaderUtil.Num(t[i + 1]), ReaderUtil.Num(t[i + 2]), ReaderUtil.Num(t[i + 3])));
                        i += 3;
                    }
                    else if (t[i].Equals("endloop", StringComparison.OrdinalIgnoreCase))
                    {
                        if (loop.Count == 3) verts.AddRange(loop);
                        loop.Clear();
                    }
                }
            }
            for (int i = 0; i + 2 < verts.Count; i += 3)
                tris.Add(new IndexTriangle(i, i + 1, i + 2));
            Entities = ReaderUtil.OneMesh(verts, tris);
        }
    }

    public class ReadAutodesk
    {
        public enum hatchImportType { Detailed }

        public ReadAutodesk(string fileName, string password, bool fixErrors, hatchImportType hatches)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];
        public MaterialKeyedCollection Materials { get; } = new MaterialKeyedCollection();
        public LayerKeyedCollection Layers { get; } = new LayerKeyedCollection();
        public BlockKeyedCollection Blocks { get; } = new BlockKeyedCollection();

        /// <summary>One DXF object: its type (the code 0 value) and the group pairs that follow.</summary>
        private class Record
        {
            public string Type;
            public List<KeyValuePair<int, string>> Pairs = new List<KeyValuePair<int, string>>();

            public string Get(int code)
            {
                foreach (var p in Pairs) if (p.Key == code) return p.Value;
                return null;
            }

            public double Num(int code)
            {
                var s = Get(code);
                return s == null ? 0 : ReaderUtil.Num(s);
            }

            public Point3D Point(int code) { return new Point3D(Num(code), Num(code + 10), Num(code + 20)); }
        }

        /// <summary>
        /// ASCII DXF: the LAYER table, the names of the BLOCKs, the 3DFACE and INSERT entities of
        /// the ENTITIES section, in file order, and the MATERIAL objects of the OBJECTS section.
        /// Hatches and all other objects are not read.
        /// </summary>
        public void DoWork()
        {
            if (string.Equals(Path.GetExtension(FileName), ".dwg", StringComparison.OrdinalIgnoreCase)) return;
            var records = Parse(File.ReadAllLines(FileName));
            if (records == null) return;

            var entities = new List<Entity>();
            string section = null;
            Block block = null;
            foreach (var r in records)
            {
                if (r.Type == "SECTION") { section = r.Get(2); continue; }
                if (r.Type == "ENDSEC") { section = null; continue; }
                if (section == "TABLES" && r.Type == "LAYER" && r.Get(2) != null && !Layers.Contains(r.Get(2)))
                {
                    var c420 = r.Get(420);
                    var c62 = r.Get(62);
                    Layers.Add(new Layer(r.Get(2), c420 != null ? TrueColor(c420) : Aci(c62 == null ? 7 : Int(c62))));
                }
                else if (section == "BLOCKS" && r.Type == "BLOCK") block = new Block(r.Get(2) ?? "");
                else if (section == "BLOCKS" && r.Type == "ENDBLK")
                {
                    if (block != null && !Blocks.Contains(block.Name)) Blocks.Add(block);
                    block = null;
                }
                else if (section == "ENTITIES" && (r.Type == "3DFACE" || r.Type == "INSERT"))
                    entities.Add(r.Type == "3DFACE" ? Face(r) : (Entity)Attributes(new BlockReference(r.Point(10), r.Get(2)), r));
                else if (section == "OBJECTS" && r.Type == "MATERIAL" && r.Get(1) != null && !Materials.Contains(r.Get(1)))
                    Materials.Add(new devDept.Graphics.Material(r.Get(1), TrueColor(r.Get(90) ?? "0")));
            }
            // By-layer colours are filled once every layer is known.
            foreach (var e in entities.Where(e => e.ColorMethod == colorMethodType.byLayer))
                e.Color = Layers.Contains(e.LayerName) ? Layers[e.LayerName].Color : Aci(7);
            Entities = entities.ToArray();
        }

        /// <summary>The code/value pairs split into records at each code 0, up to EOF; null if not ASCII DXF.</summary>
        private static List<Record> Parse(string[] lines)
        {
            var records = new List<Record>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)) return null;
                var value = lines[i + 1].Trim();
                if (code == 0)
                {
                    if (value == "EOF") break;
                    records.Add(new Record { Type = value });
                }
                else if (records.Count > 0)
                    records[records.Count - 1].Pairs.Add(new KeyValuePair<int, string>(code, value));
            }
            return records.Count > 0 ? records : null;
        }

        /// <summary>Three corners give one triangle; a fourth corner apart from the third gives two.</summary>
        private static Mesh Face(Record r)
        {
            var p = new List<Point3D> { r.Point(10), r.Point(11), r.Point(12) };
            var q = r.Get(13) != null ? r.Point(13) : null;
            var tris = new List<IndexTriangle> { new IndexTriangle(0, 1, 2) };
            if (q != null && (q.X != p[2].X || q.Y != p[2].Y || q.Z != p[2].Z))
            {
                p.Add(q);
                tris.Add(new IndexTriangle(0, 2, 3));
            }
            return Attributes(new Mesh(p, tris, Mesh.natureType.Plain), r);
        }

        /// <summary>Layer (code 8, default "0") and colour: 420 or a 62 other than 256 is the entity's own.</summary>
        private static T Attributes<T>(T e, Record r) where T : Entity
        {
            e.LayerName = r.Get(8) ?? "0";
            var c420 = r.Get(420);
            var c62 = r.Get(62);
            if (c420 != null || (c62 != null && Int(c62) != 256))
            {
                e.Color = c420 != null ? TrueColor(c420) : Aci(Int(c62));
                e.ColorMethod = colorMethodType.byEntity;
            }
            else e.ColorMethod = colorMethodType.byLayer;
            return e;
        }

        private static int Int(string s) { return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); }

        /// <summary>A code 420 or MATERIAL code 90 value (unsigned 32-bit): its low three bytes are red, green and blue.</summary>
        private static Color TrueColor(string value)
        {
            long rgb = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Color.FromArgb(255, (int)((rgb >> 16) & 255), (int)((rgb >> 8) & 255), (int)(rgb & 255));
        }

        private static readonly int[][] _Aci =
        {
            new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 }, new[] { 0, 0, 255 },
            new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 }
        };

        /// <summary>ACI 1 to 9 as the standard colours (a negative index, layer off, as its absolute value); others grey.</summary>
        private static Color Aci(int index)
        {
            index = Math.Abs(index);
            var c = index >= 1 && index <= 9 ? _Aci[index - 1] : _Aci[7];
            return Color.FromArgb(255, c[0], c[1], c[2]);
        }
    }
}
