using System;
using System.Collections.Generic;
using System.Linq;
using devDept.Eyeshot.Entities;
using devDept.Geometry;

namespace DFN3DModel
{
    /// <summary>
    /// Point, plane, mesh and contour helpers shared by the fracture models.
    /// </summary>
    public static class Aux
    {
        public static Point3D GetMinComponents(Point3D a, Point3D b)
        {
            return new Point3D(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        public static Point3D GetMaxComponents(Point3D a, Point3D b)
        {
            return new Point3D(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }

        /// <summary>A copy of the mesh whose nature is Plain.</summary>
        public static Mesh ToPlainMesh(Mesh m)
        {
            var copy = m.Clone() as Mesh;
            copy.NatureType = Mesh.natureType.Plain;
            return copy;
        }

        /// <summary>One new mesh holding all their vertices and triangles, indices offset.</summary>
        public static Mesh ConcatMeshes(IEnumerable<Mesh> meshes)
        {
            var vertices = new List<Point3D>();
            var triangles = new List<IndexTriangle>();
            foreach (var m in meshes)
            {
                int offset = vertices.Count;
                vertices.AddRange(m.Vertices.Select(p => new Point3D(p.X, p.Y, p.Z)));
                foreach (var t in m.Triangles)
                {
                    var c = t.Copy();
                    c.V1 += offset; c.V2 += offset; c.V3 += offset;
                    triangles.Add(c);
                }
            }
            return new Mesh(vertices, triangles);
        }

        /// <summary>A new plane: p moved by d along its normal. p is not changed.</summary>
        public static Plane TranslatePlane(Plane p, double d)
        {
            var n = new Vector3D(p.Equation.X, p.Equation.Y, p.Equation.Z);
            var moved = p.Clone() as Plane;
            moved.Translate(n * d);
            return moved;
        }

        /// <summary>
        /// Chains the pieces end to end, turning pieces round where needed, into one closed path;
        /// false where they don't close.
        /// </summary>
        public static bool TryGetClosedContour(IEnumerable<ICurve> curves, out ICurve contour)
        {
            contour = null;
            var pieces = curves.Select(c => ((Entity)c).Vertices.ToList()).Where(p => p.Count > 1).ToList();
            if (!pieces.Any())
                return false;

            var all = pieces.SelectMany(p => p).ToList();
            Utility.BoundingBox(all, out var min, out var max);
            double tol = Math.Max(Point3D.Distance(min, max), 1) * 1e-6;

            var chain = new List<Point3D>(pieces[0]);
            pieces.RemoveAt(0);
            while (pieces.Any())
            {
                var end = chain.Last();
                int i = pieces.FindIndex(p => Point3D.Distance(p.First(), end) <= tol || Point3D.Distance(p.Last(), end) <= tol);
                if (i < 0)
                    return false;
                var next = pieces[i];
                pieces.RemoveAt(i);
                if (Point3D.Distance(next.First(), end) > tol)
                    next.Reverse();
                chain.AddRange(next.Skip(1));
            }

            if (chain.Count < 4 || Point3D.Distance(chain.First(), chain.Last()) > tol)
                return false;
            chain[chain.Count - 1] = chain[0].Clone() as Point3D;
            contour = new LinearPath(chain);
            return true;
        }

        /// <summary>
        /// Copies of the regions, each contour wound counter-clockwise about its plane's normal and
        /// regenerated at tol; the input regions are not changed.
        /// </summary>
        public static IList<Region> GetOrientedPolygons(IList<Region> regions, double tol)
        {
            var res = new List<Region>(regions.Count);
            foreach (var src in regions)
            {
                var r = src.Clone() as Region;
                var v = r.Vertices;
                var n = r.Plane.AxisZ;
                // Newell's sum gives twice the signed area vector of the contour.
                double area = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    var a = v[i];
                    var b = v[(i + 1) % v.Length];
                    area += n.X * (a.Y - b.Y) * (a.Z + b.Z) + n.Y * (a.Z - b.Z) * (a.X + b.X) + n.Z * (a.X - b.X) * (a.Y + b.Y);
                }
                if (area < 0)
                    r.Vertices = v.Reverse().ToArray();
                r.Regen(tol);
                res.Add(r);
            }
            return res;
        }

        /// <summary>
        /// Every Mesh (and Region, as its mesh) among the entities concatenated into one mesh of
        /// the given nature, vertices not merged; other entities are skipped.
        /// </summary>
        public static Mesh ToUnWeldMesh(this IEnumerable<Entity> entities, Mesh.natureType nature)
        {
            var meshes = new List<Mesh>();
            foreach (var e in entities)
            {
                if (e is Mesh m)
                    meshes.Add(m);
                else if (e is Region r)
                    meshes.Add(r.ConvertToMesh(0, nature));
            }
            var res = ConcatMeshes(meshes);
            res.NatureType = nature;
            return res;
        }
    }
}
