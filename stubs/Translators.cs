// Stand-in for the Eyeshot CAD library's own entity file (devDept.Eyeshot.Translators WriteFile and
// ReadFile). The format is this stand-in's own: a gzip-compressed binary list of meshes, regions
// and paths with their layer, material name, colour, vertices, triangles and plane.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using devDept.Serialization;

namespace devDept.Eyeshot.Translators
{
    public enum contentType { Binary_OneFilePerBlock }

    public enum linearUnitsType { Meters }

    public class WriteFileParams
    {
        /// <summary>
        /// Only the entity list and the serialization mode are kept here. The layers, blocks,
        /// materials, text styles, line types, content type, units and purge arguments are all
        /// ignored, whereas Eyeshot's WriteFileParams carries the layers, blocks and materials into
        /// the written file.
        /// </summary>
        public WriteFileParams(IList<Entity> entities, object layers, object blocks, object materials, object textStyles,
            object lineTypes, contentType content, serializationType serialization, linearUnitsType units, bool purge)
        {
            Entities = entities;
            Serialization = serialization;
        }

        public IList<Entity> Entities { get; private set; }
        public serializationType Serialization { get; private set; }
    }

    internal static class EntityFile
    {
        public const string Magic = "DFN-ENTITIES-1";
        public const byte MeshTag = 1, RegionTag = 2, PathTag = 3;
    }

    public class WriteFile
    {
        public WriteFile(WriteFileParams p, string fileName) { Params = p; FileName = fileName; }
        public WriteFileParams Params { get; private set; }
        public string FileName { get; private set; }

        public void DoWork()
        {
            using (var file = File.Create(FileName))
            using (Stream s = Params.Serialization == serializationType.Compressed ? new GZipStream(file, CompressionLevel.Optimal) : (Stream)file)
            using (var w = new BinaryWriter(s))
            {
                w.Write(EntityFile.Magic);
                w.Write(Params.Serialization == serializationType.Compressed);
                // Only meshes, regions and linear paths are written, and any other entity is
                // dropped without notice. Eyeshot's writer saves entities of other types as well.
                var ents = Params.Entities.Where(e => e is Mesh || e is Region || e is LinearPath).ToList();
                w.Write(ents.Count);
                foreach (var e in ents)
                {
                    w.Write(e is Mesh ? EntityFile.MeshTag : e is Region ? EntityFile.RegionTag : EntityFile.PathTag);
                    w.Write(e.LayerName ?? "");
                    w.Write(e.MaterialName != null);
                    w.Write(e.MaterialName ?? "");
                    w.Write(e.Color.ToArgb());
                    w.Write((byte)e.ColorMethod);
                    w.Write(e.BoxMin != null);
                    WritePoints(w, e.Vertices ?? new Point3D[0]);
                    if (e is Mesh m)
                    {
                        w.Write((byte)m.NatureType);
                        w.Write(m.Triangles.Length);
                        foreach (var t in m.Triangles)
                        {
                            w.Write(t is ColorTriangle);
                            w.Write(t.V1); w.Write(t.V2); w.Write(t.V3);
                            if (t is ColorTriangle ct) w.Write(ct.Color.ToArgb());
                        }
                    }
                    else if (e is Region r)
                    {
                        WritePoints(w, new[] { r.Plane.Origin, new Point3D(r.Plane.AxisX.X, r.Plane.AxisX.Y, r.Plane.AxisX.Z),
                            new Point3D(r.Plane.AxisY.X, r.Plane.AxisY.Y, r.Plane.AxisY.Z) });
                    }
                }
            }
        }

        private static void WritePoints(BinaryWriter w, IList<Point3D> pts)
        {
            w.Write(pts.Count);
            foreach (var p in pts) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        }
    }

    public class ReadFile
    {
        /// <summary>
        /// checkFormat and content are ignored, and only Entities is filled. Eyeshot's ReadFile
        /// also reads back the layers, blocks and materials.
        /// </summary>
        public ReadFile(string fileName, bool checkFormat, contentType content) { FileName = fileName; }
        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];

        public void DoWork()
        {
            var bytes = File.ReadAllBytes(FileName);
            // A gzip stream starts with 1f 8b.
            Stream s = new MemoryStream(bytes);
            if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                s = new GZipStream(s, CompressionMode.Decompress);
            using (var r = new BinaryReader(s))
            {
                if (r.ReadString() != EntityFile.Magic)
                    throw new InvalidDataException(FileName + " is not an entity file.");
                r.ReadBoolean();
                int n = r.ReadInt32();
                var ents = new List<Entity>(n);
                for (int i = 0; i < n; i++)
                {
                    byte tag = r.ReadByte();
                    string layer = r.ReadString();
                    bool hasMaterial = r.ReadBoolean();
                    string material = r.ReadString();
                    var color = System.Drawing.Color.FromArgb(r.ReadInt32());
                    var method = (colorMethodType)r.ReadByte();
                    bool hasBox = r.ReadBoolean();
                    var pts = ReadPoints(r);
                    Entity e;
                    if (tag == EntityFile.MeshTag)
                    {
                        var nature = (Mesh.natureType)r.ReadByte();
                        var tris = new IndexTriangle[r.ReadInt32()];
                        for (int j = 0; j < tris.Length; j++)
                        {
                            bool colored = r.ReadBoolean();
                            int v1 = r.ReadInt32(), v2 = r.ReadInt32(), v3 = r.ReadInt32();
                            tris[j] = colored ? new ColorTriangle(v1, v2, v3, System.Drawing.Color.FromArgb(r.ReadInt32())) : new IndexTriangle(v1, v2, v3);
                        }
                        e = new Mesh(pts, tris, nature);
                    }
                    else if (tag == EntityFile.RegionTag)
                    {
                        var pl = ReadPoints(r);
                        var plane = new Plane(pl[0], new Vector3D(pl[1].X, pl[1].Y, pl[1].Z), new Vector3D(pl[2].X, pl[2].Y, pl[2].Z));
                        e = new Region(new LinearPath(pts), plane);
                        e.Vertices = pts;
                    }
                    else
                        e = new LinearPath(pts);
                    e.LayerName = layer;
                    e.MaterialName = hasMaterial ? material : null;
                    e.Color = color;
                    e.ColorMethod = method;
                    if (hasBox) e.Regen(0);
                    ents.Add(e);
                }
                Entities = ents.ToArray();
            }
        }

        private static Point3D[] ReadPoints(BinaryReader r)
        {
            var pts = new Point3D[r.ReadInt32()];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new Point3D(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            return pts;
        }
    }
}
