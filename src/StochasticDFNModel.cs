using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using devDept.Graphics;
using devDept.Eyeshot;
using devDept.Eyeshot.Translators;
using devDept.Eyeshot.Entities;
using devDept.Geometry;        // for Point3D, Vector3D, Plane and Transformation

using System.Xml.Linq;
using RFC;
using System.Drawing;
using MathNet.Numerics.Distributions;
using Tooler;

namespace DFN3DModel
{
    /// <summary>
    /// Base for randomly generated fracture sets. Sets built from it are kept inside _OuterBox, an
    /// axis-aligned box that copies the parent model's BoxMin and BoxMax corners.
    /// </summary>
    public abstract class StochasticDFNModel : DFNModel, IStochasticDFNModel
    {
        protected Solid _OuterBox { get; private set; }
        /// <summary>
        /// x = length, y = width, z = height
        /// </summary>
        protected Size3D _OuterBoxSize { get; private set; }
        /// <summary>
        /// Both corners are null while _OuterBox is unset, so callers that read .X on them need
        /// SetExtents to have succeeded first.
        /// </summary>
        protected Point3D _OuterBoxMin => _OuterBox?.BoxMin;
        protected Point3D _OuterBoxMax => _OuterBox?.BoxMax;

        public abstract StochasticDFNType StochasticType { get; }

        public abstract void UpdateGeometry();

        public abstract void RefreshGeometry();

        /// <summary>
        /// Truncates the geometry created by UpdateGeometry() to within the given limits of _OuterBox.
        /// </summary>
        public abstract void TruncateGeometry();

        //////////////////////////////////////////////////////////////////////////
        // Constructors as per indicated pattern
        //////////////////////////////////////////////////////////////////////////
        public StochasticDFNModel(DFNSetModel parent, StochasticDFNModel d)
            : this(parent, d.Name, d.FileLabel)
        {
        }
        protected StochasticDFNModel(DFNSetModel parent, string name, string filelabel)
            : base(parent, name, filelabel)
        {
            // If the parent has no box yet, _OuterBox stays null here; fromXML calls SetExtents
            // again.
            SetExtents();
        }

        //////////////////////////////////////////////////////////////////////////
        // Public Methods
        //////////////////////////////////////////////////////////////////////////
        public bool DoExtentsSpan(Point3D bmin, Point3D bmax)
        {
            // True only when the given box lies wholly inside _OuterBox, faces included.
            var (min_is_smaller, max_is_bigger) = IsExtentsOK(bmin, bmax);
            return min_is_smaller && max_is_bigger;
        }

        /// <summary>
        /// Checks if this model can be truncated to the rectangular prism (box) defined by the given points.
        /// </summary>
        /// <returns></returns>
        public bool CanTruncate(Point3D bmin, Point3D bmax)
        {
            // Without a box there is nothing to truncate.
            if (_OuterBox == null)
                return false;
            var (min_is_smaller, max_is_bigger) = IsExtentsOK(bmin, bmax);

            // Corners closer than tol count as the same point. A box with a 100 diagonal gives tol
            // 0.01.
            var tol = _OuterBox.BoxSize.Diagonal / 10000.0;
            var d_min = Point3D.Distance(_OuterBoxMin, bmin);
            var d_max = Point3D.Distance(_OuterBoxMax, bmax);
            // True when at least one given corner lies inside and is moved away from the outer
            // corner, so there is something to cut. A box equal to the outer box gives false.
            var res = 
                (min_is_smaller && d_min > tol) || 
                (max_is_bigger && d_max > tol);
            return res;
        }

        public override void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            base.fromXML(xData, xDoc);

            // The box is rebuilt after loading, so it follows the parent's extents as they stand
            // after base.fromXML.
            SetExtents();
        }
        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);

            return xData;
        }

        //////////////////////////////////////////////////////////////////////////
        // Overridden Methods
        //////////////////////////////////////////////////////////////////////////
        protected override void CloneData(ToolData other)
        {
            // A source of another type is ignored, so nothing at all is copied, including base
            // data.
            if (!(other is StochasticDFNModel))
                return;

            base.CloneData(other);
        }

        //////////////////////////////////////////////////////////////////////////
        // Protected Methods
        //////////////////////////////////////////////////////////////////////////
        protected bool IsPreConditionOK()
        {
            // True only when the parent exists and has both corners.
            return 
                _ParentModel?.BoxMin != null &&
                _ParentModel?.BoxMax != null;
        }

        protected void SetExtents()
        {
            var min = _ParentModel?.BoxMin?.Clone() as Point3D;
            var max = _ParentModel?.BoxMax?.Clone() as Point3D;
            // With a corner missing, or a zero diagonal below, the method returns early and keeps
            // any earlier box and size unchanged.
            if (min == null || max == null)
                return;

            var size = new Size3D(min, max);
            if (size.Diagonal <= 0)
                return;

            // _OuterBoxSize and _OuterBox are always set together. GetOuterBoxAsBrep depends on
            // this.
            _OuterBoxSize = size;
            // CreateBox starts at the origin, so the translate moves its min corner onto the
            // parent's BoxMin.
            _OuterBox = Solid.CreateBox(size.X, size.Y, size.Z);
            _OuterBox.Translate(min.X, min.Y, min.Z);
            // Regen tolerance is a thousandth of the diagonal, e.g. 0.2 for a 200 diagonal.
            _OuterBox.Regen(size.Diagonal / 1000.0);
        }

        protected Tuple<bool, bool> IsExtentsOK(Point3D bmin, Point3D bmax)
        {
            // With no box, both corner checks fail.
            if (_OuterBox == null)
                return Tuple.Create(false, false);

            var omin = _OuterBoxMin;
            var omax = _OuterBoxMax;

            // Both lower and upper corner points have to be within limits
            var is1Ok = omin.X <= bmin.X && omin.Y <= bmin.Y && omin.Z <= bmin.Z;
            var is2Ok = bmax.X <= omax.X && bmax.Y <= omax.Y && bmax.Z <= omax.Z;
            return Tuple.Create(is1Ok, is2Ok);
        }

        /// <summary>
        /// Returns a Brep that is an exact replica of the _OuterBox Solid serving the same purposes.
        /// </summary>
        /// <returns></returns>
        protected Brep GetOuterBoxAsBrep()
        {
            if (_OuterBox == null)
                return null;

            // Same size and position as _OuterBox, but as a Brep. Returns null when no box is set.
            var r = Brep.CreateBox(_OuterBoxSize.X, _OuterBoxSize.Y, _OuterBoxSize.Z, atomicTol: 1e-3);
            r.Translate(_OuterBoxMin.X, _OuterBoxMin.Y, _OuterBoxMin.Z);            
            r.Regen(_OuterBoxSize.Diagonal / 1000.0);
            
            return r;
        }

        /// <summary>
        /// Corners at min Z, starting at the min corner and running counter-clockwise when seen
        /// from +Z.
        /// </summary>
        protected IList<Point3D> GetOuterBoxBottom()
        {
            var x1 = _OuterBoxMin.X;
            var y1 = _OuterBoxMin.Y;
            var z1 = _OuterBoxMin.Z;
            var x2 = _OuterBoxMax.X;
            var y2 = _OuterBoxMax.Y;

            IList<Point3D> res = new List<Point3D>(new Point3D[]
            {
                new Point3D(x1, y1, z1),
                new Point3D(x2, y1, z1),
                new Point3D(x2, y2, z1),
                new Point3D(x1, y2, z1)
            });

            return res;
        }

        /// <summary>
        /// Same corner order as GetOuterBoxTop's bottom counterpart, at max Z, so index i here lies
        /// straight above index i there.
        /// </summary>
        protected IList<Point3D> GetOuterBoxTop()
        {
            var x1 = _OuterBoxMin.X;
            var y1 = _OuterBoxMin.Y;
            var x2 = _OuterBoxMax.X;
            var y2 = _OuterBoxMax.Y;
            var z2 = _OuterBoxMax.Z;

            IList<Point3D> res = new List<Point3D>(new Point3D[]
            {
                new Point3D(x1, y1, z2),
                new Point3D(x2, y1, z2),
                new Point3D(x2, y2, z2),
                new Point3D(x1, y2, z2)
            });

            return res;
        }

        /// <summary>
        /// Works based on the assumption that len > 0 else returns empty list.
        /// </summary>
        /// <param name="len"></param>
        /// <returns></returns>
        protected IList<double> GetDiscretizationAlongLength(DistributionModels p, double len)
        {
            // The smallest piece is 0.1% of the length, e.g. 0.05 for len 50.
            var min_discretization = len * 0.001;

            return GetDiscretizationAlongLength(p, len, min_discretization);
        }

        protected IList<double> GetDiscretizationAlongLength(DistributionModels p, double len, double min_discretization)
        {
            // Samples per batch is len over the distribution mean, rounded to an int. For example,
            // len 100 with mean 30 gives 3. A zero mean gives infinity, and Convert.ToInt32 then
            // throws OverflowException.
            var n = Convert.ToInt32(len / p.Distribution.Mean);

            return GetDiscretizationAlongLength(p, len, min_discretization, n);
        }

        protected IList<double> GetDiscretizationAlongLength(DistributionModels p, double len, int num_samples)
        {
            var min_discretization = len * 0.001;

            return GetDiscretizationAlongLength(p, len, min_discretization, num_samples);
        }
        protected IList<double> GetDiscretizationAlongLength(DistributionModels p, double len, double min_discretization, int num_samples)
        {
            // Splits len into random piece sizes. A non-positive sample count gives an empty list.
            var disc = new List<double>(num_samples);
            if (num_samples <= 0)
                return disc;

            // Collect the randomly generated sizes until we have reached the end of the dist
            double len_so_far = 0;
            double sz;
            do
            {
                // Draws fresh batches until the running total reaches len. The last piece may
                // overshoot len.
                var x = p.Distribution.GetTruncatedSamples(num_samples);
                foreach (var v in x)
                {
                    // Negative samples are mirrored, and tiny ones are raised to
                    // min_discretization. Each piece is then at least min_discretization, so a
                    // positive min_discretization lets the loop end.
                    sz = Math.Max(Math.Abs(v), min_discretization);
                    disc.Add(sz);
                    len_so_far += sz;

                    if (len_so_far > len)
                        break;
                }
            } while (len_so_far < len);

            // Add the remaining size, if any, up to the end of the intended length 'len'
            sz = len - len_so_far;
            if (sz > 0.001)
                disc.Add(sz);

            return disc;
        }
        protected Transformation GetOrientationTransformation(DipDipDirectionPlaneModel DDR, Point3D ctr)
        {
            // The plane is first tilted so that its normal follows the dip and dip direction, then
            // turned about that normal around ctr.
            var normal_vector = DDR.DipDipDirToNormal();
            var t1 = GetRotationTransformation(normal_vector, ctr);
            var t2 = DDR.RotateAboutNormal(normal_vector, ctr);

            // t1 is applied first and then t2.
            return t2 * t1;
        }

        /// <summary>
        /// Returns a rotation transformation that maps Vector3D.AxisZ to the target vector i.e. it results in the
        /// z-axis being parallel to the given 'normal_vector' when it is applied to an object initially residing in the xy-plane.
        /// </summary>
        /// <param name="normal_vector"></param>
        /// <param name="ctr"></param>
        /// <returns></returns>
        protected Transformation GetRotationTransformation(Vector3D normal_vector, Point3D ctr)
        {
            var transform_to_target = new Transformation(1);

            var n = normal_vector.Clone() as Vector3D;
            n.Normalize();

            // Because the point set lies in the XY plane, we get a projection to the YZ plane
            var angle_rad = Vector3D.AngleBetween(Vector3D.AxisZ, n);
            // The rotation axis is perpendicular to both Z and n, so a single rotation by the
            // angle between them aligns the two.
            var cross = Vector3D.Cross(n, Vector3D.AxisZ);
            transform_to_target.Rotation(angle_rad, cross, ctr);

            var result = Vector3D.AxisZ;
            result.TransformBy(transform_to_target); // Result should be n
            // The sign of the angle depends on the cross product's direction. If +angle does not
            // bring Z onto n, the opposite turn is used instead.
            if (!Vector3D.AreCoincident(result, n, 0.0001))
            {
                transform_to_target.Rotation(-angle_rad, cross, ctr);
            }

            return transform_to_target;
        }

        /// <summary>
        /// The argument r has to be a closed contour.
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        protected Region FitShape(ShapeType shape, Region r, double xlen, double ylen)
        {
            // Polygons are returned as given, without regenerating vertices.
            if (shape == ShapeType.QUAD)
                return r;

            if (r.Vertices == null)
            {
                // Vertices are created only when missing, at 1% of the shorter side, e.g. 0.2 for
                // a 20 by 50 rectangle.
                var tol = Math.Min(xlen, ylen) / 100.0;
                r.Regen(tol);
            }

            switch (shape)
            {
                case ShapeType.CIRCLE:
                    {
                        // Typically the shape is going to be a flat polygon. Circular, square,
                        // hexagon, rectangle, etc. I don't have a code ready to fit a periphery
                        // fitting circle around any arbitrary polygon! I check if the given
                        // polygon can itself be a circle. If not --- then just return the same polygon
                        try
                        {
                            Plane circleCentPlane;
                            double circleDiam;
                            Utility.FitCircle(r.Vertices, out circleCentPlane, out circleDiam);
                            // Only the fitted plane is used. The radius is half the shorter side,
                            // e.g. 10 for 20 by 50. Any fitting failure returns the input region.
                            var circleRegion = Region.CreateCircle(circleCentPlane, Math.Min(xlen, ylen) / 2);
                            return circleRegion;
                        }
                        catch (Exception)
                        {
                            return r;
                        }
                    }
                case ShapeType.ELLIPSE:
                    {
                        // Begin by fitting a circle around the polygon and obtaining the central plane pln
                        // The (semi-)axes lengths: 'a' (major), 'b' (minor)
                        try
                        {
                            Plane circleCentPlane;
                            double circleDiam;
                            Utility.FitCircle(r.Vertices, out circleCentPlane, out circleDiam);

                            var m = circleCentPlane.AxisX.Clone() as Vector3D;
                            var n = circleCentPlane.AxisY.Clone() as Vector3D;

                            var m_inPol = r.Plane.AxisX.Clone() as Vector3D;
                            var n_inPol = r.Plane.AxisY.Clone() as Vector3D;

                            // If the fitted X axis is within 0.001 rad of the region's X axis, 'a'
                            // runs along xlen. Otherwise the axes swap. For example, aligned axes
                            // with 40 by 10 give a=20 and b=5.
                            var major_is_NS = Vector3D.AngleBetween(m, m_inPol) < 0.001;
                            var a = major_is_NS ? xlen / 2 : ylen / 2;
                            var b = major_is_NS ? ylen / 2 : xlen / 2;

                            var ellipse = Region.CreateEllipse(circleCentPlane, a, b);
                            return ellipse;
                        }
                        catch(Exception)
                        {
                            return r;
                        }
                    }
                case ShapeType.QUAD:
                default:
                    return r;
            }
        }


        protected bool CanClipPolygonAsMeshToVolume(Solid refbox, Mesh r, out Mesh r_clipped)
        {
            // Only the first solid of the intersection is kept. r_clipped is null when there is no
            // intersection.
            var mesh_as_solid = r.ConvertToSolid();
            var solid_intersections = Solid.Intersection(refbox, mesh_as_solid);

            var has_intersection = solid_intersections != null && solid_intersections.Any();
            r_clipped = null;
            if (has_intersection)
            {
                var i = solid_intersections.First();
                var q = i.ConvertToMesh(false);
                r_clipped = Aux.ToPlainMesh(q);
            }
            
            // Returns true only when a valid clipped mesh was produced.
            return has_intersection && r_clipped != null && r_clipped.IsValid();
        }

        /// <summary>
        /// A derived class is expected to create polygons that are clearly bigger than the bounding box.
        /// This function checks / clips to make it bounded.
        /// An interim solution but really messes the stats of the distributions number.
        /// </summary>
        /// <param name="polygons_as_mesh"></param>
        /// <returns></returns>
        protected IList<Mesh> TruncatePolygonsToOuter(IReadOnlyList<Mesh> polygons_as_mesh)
        {
            // Used only to regenerate meshes that have no vertices. Regen changes the input mesh
            // itself.
            var tol = _OuterBoxSize.Diagonal / 1000.0;

            // Clip 'truncated' fractures that go beyond the relevant boundary box
            var res_polygons_as_mesh = new List<Mesh>();
            foreach (var r in polygons_as_mesh)
            {
                if (r.Vertices == null || !r.Vertices.Any())
                {
                    r.Regen(tol);
                }

                if (r.Vertices != null && r.Vertices.Any())
                {
                    var pl_pts = r.Vertices.Select(p => p.Clone() as Point3D).ToList();
                    // Meshes wholly outside are dropped. Wholly inside ones are kept as they are.
                    // Partly inside ones are kept whole when clipping is off, otherwise clipped,
                    // or dropped if clipping fails. The result can therefore hold fewer meshes
                    // than the input.
                    var (is_pl_pts_inside, is_pl_pts_outside) = ArePointsInsideOutside(_OuterBoxMin, _OuterBoxMax, pl_pts);
                    if (!is_pl_pts_outside)
                    {
                        if (is_pl_pts_inside || !_ParentModel.ClipDFNsToBoundingBox)
                        {
                            res_polygons_as_mesh.Add(r);
                        }
                        else
                        {
                            if (CanClipPolygonAsMeshToVolume(_OuterBox, r, out Mesh q))
                                res_polygons_as_mesh.Add(q);
                        }
                    }
                }
            }
            return res_polygons_as_mesh;
        }

        protected Tuple<bool,bool> ArePointsInsideOutside(
            Point3D ref_min, Point3D ref_max, IList<Point3D> pts)
        {
            // A null list counts as wholly outside.
            if (pts == null)
                return Tuple.Create(false, true);

            var is_inside = true;
            var is_outside = true;
            foreach(var p in pts)
            {
                // Bounds are inclusive, so points on a face count as inside.
                var p_is_inside =
                    ref_min.X <= p.X && p.X <= ref_max.X &&
                    ref_min.Y <= p.Y && p.Y <= ref_max.Y &&
                    ref_min.Z <= p.Z && p.Z <= ref_max.Z;

                is_outside &= !p_is_inside;
                is_inside &= p_is_inside;
            }

            // If all points are outside and no overlap then wholly entity is outside
            if (is_outside)
            {
                // Every point can lie outside while the shape still crosses the box, e.g. a
                // polygon surrounding it. It counts as outside only when its bounding box does not
                // overlap the reference box.
                Point3D m1, m2;
                Utility.BoundingBox(pts, out m1, out m2);
                is_outside = !Utility.DoOverlap(ref_min, ref_max, m1, m2);
            }

            return Tuple.Create(is_inside, is_outside);
        }

        protected Mesh MakeQuadAsMesh(Plane pln, Point2D pt_in_pln, double xlen, double ylen,
            out IList<Point3D> quadPts3D,
            out ICurve quadContour)
        {
            // Non-positive sizes give a null mesh, a null contour and an empty point list.
            if (xlen <= 0 || ylen <= 0)
            {
                quadPts3D = new List<Point3D>();
                quadContour = null;
                return null;
            }

            // pt_in_pln is the lower-left corner in plane coordinates, and the quad grows toward
            // +x and +y.
            var x = pt_in_pln.X;
            var y = pt_in_pln.Y;
            var quadcornerpts = new List<Point2D>()
            {
                new Point2D(x,y),
                new Point2D(x+xlen,y),
                new Point2D(x+xlen, y+ylen),
                new Point2D(x,y+ylen),
                new Point2D(x,y)
            };
            // The first point is repeated to close the contour, so quadPts3D holds five points.
            quadContour = new LinearPath(pln, quadcornerpts.ToArray());

            IList<Point3D> v = (quadContour as Entity).Vertices;
            quadPts3D = v.ToList();

            // Why not "quadrilateral"? Getting zero area polygon's index.
            var quadpts = new List<Point3D>();
            quadpts.Add(v[0]);
            quadpts.Add(v[1]);
            quadpts.Add(v[2]);
            quadpts.Add(v[3]);
            
            // Two triangles split along the 0-2 diagonal.
            var id = new List<IndexTriangle>
            {
                new IndexTriangle(0, 1, 2),
                new IndexTriangle(0, 2, 3)
            };
            var quadMesh = new Mesh(quadpts, id);

            return quadMesh;
        }

        protected Mesh TriangulatePolygon(IList<Point3D> polygon_pts)
        {
            var m = UtilityEx.Triangulate(polygon_pts, null, null, null);
            if (m != null && m.Vertices.Any() && m.Triangles.Any())
            {
                // Check integrity
                m.IsValid();
            }

            return m;
        }

        /// <summary>
        /// Returns a Mesh that fits the boundary of the shape within the bounding rectangle defined by xlen, ylen.
        ///
        /// Almost same as FitShape but returns a Mesh instead of Region.
        /// If this function is used then no need for calling FitShape separately,
        /// return a mesh from both the types { Circle, Ellipse, Polygon }
        /// </summary>
        /// <param name="Shape"></param>
        /// <param name="contour"></param>
        /// <param name="pln"></param>
        /// <param name="xlen"></param>
        /// <param name="ylen"></param>
        /// <returns></returns>
        protected Mesh FitShapeAsMesh(ShapeType Shape, ICurve contour, Plane pln, double xlen, double ylen)
        {
            // The tolerance is 1% of the shorter side, as in FitShape.
            var r = new Region(contour, pln);
            r = FitShape(Shape, r, xlen, ylen);

            var tol = Math.Min(xlen, ylen) / 100.0;
            var m1 = r.ConvertToMesh(tol, Mesh.natureType.Smooth);
            return m1;
        }

        protected DistributionModels fromXML_DistributionModel(XObjectElement xData, XDocumentWithMetadata xDoc, string xml_tag)
        {
            var subData = xData.ObjectElement(xml_tag);
            // A missing tag yields a NORMAL distribution with default parameters. The result is
            // never null.
            var dist = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters());
            if (subData != null)
                dist.fromXML(subData, xDoc);

            return dist;
        }
        protected void toXML_DistributionModel(XObjectElement xData, XDocumentWithMetadata xDoc, DistributionModels dist, string xml_tag)
        {
            // A null distribution writes nothing, so reading it back gives the NORMAL default.
            if (dist != null)
            {
                var subData = new XObjectElement(xml_tag, typeof(DistributionModels));
                xData.Add(dist.toXML(subData, xDoc));
            }
        }

        protected DipDipDirectionPlaneModel fromXML_DDR(XObjectElement xData, XDocumentWithMetadata xDoc, string xml_tag)
        {
            var subData = xData.ObjectElement(xml_tag);
            // A missing tag yields a default-constructed model, never null.
            var DDR = new DipDipDirectionPlaneModel();
            if (subData != null)
                DDR.fromXML(subData, xDoc);

            return DDR;
        }

        protected void toXML_DDR(XObjectElement xData, XDocumentWithMetadata xDoc, DipDipDirectionPlaneModel DDR, string xml_tag)
        {
            if (DDR != null)
            {
                var subData = new XObjectElement(xml_tag, typeof(DipDipDirectionPlaneModel));
                xData.Add(DDR.toXML(subData, xDoc));
            }
        }

        protected IList<T> fromXML_ListEntity<T>(XObjectElement xData, XDocumentWithMetadata xDoc, string xml_tag) where T : Entity
        {
            var count = xData.Item(xml_tag, 0);
            IList<T> list_ents = new List<T>(count);
            if (count > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    // Keys are "<!DFN>" + ID + tag + index, so ID must match the one used when
                    // saving. Missing keys are skipped, which leaves the list shorter and shifts
                    // later indices. An object that is not a T is added as null.
                    if (xDoc.ArbitraryData.ContainsKey("<!DFN>" + ID + xml_tag + i.ToString()))
                    {
                        list_ents.Add(xDoc.ArbitraryData["<!DFN>" + ID + xml_tag + i.ToString()] as T);
                    }
                }
            }
            return list_ents;
        }

        // First save the count of 'list_ents_orig' and then each object one by one.
        // Objects are stored as clones in XDocumentWithMetadata.ArbitraryData.
        protected void toXML_ListEntity<T>(XObjectElement xData, XDocumentWithMetadata xDoc, IList<T> list_ents_orig, string xml_tag) where T : Entity
        {
            // Nulls are removed first, so the saved count and the indices stay contiguous. Saving
            // again under the same ID and tag overwrites the earlier keys.
            var list_ents = list_ents_orig.Where(e => e != null).ToList();

            xData.Item(xml_tag, list_ents != null ? list_ents.Count : 0);
            if (list_ents != null)
            {
                var cnt = list_ents.Count;
                for (var i = 0; i < cnt; i++)
                {
                    xDoc.ArbitraryData["<!DFN>" + ID + xml_tag + i.ToString()] = list_ents[i].Clone();
                }
            }
        }

        protected IList<double> fromXML_ListDouble(XObjectElement xData, string xml_tag)
        {
            var count = xData.Item(xml_tag, 0);
            IList<double> vals_list = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                var v = xData.Item(xml_tag + "_v" + i.ToString(), 0.0);
                vals_list.Add(v);
            }
            return vals_list;
        }

        protected void toXML_ListDouble(XObjectElement xData, IList<double> vals, string xml_tag)
        {
            // A null or empty list writes nothing, and reading gives an empty list because the
            // count defaults to 0.
            if (vals == null || !vals.Any())
                return;

            xData.Item(xml_tag, vals.Count);
            for (int i = 0; i < vals.Count(); i++)
            {
                xData.Item(xml_tag + "_v" + i.ToString(), vals[i]);
            }
        }

        protected IList<IList<double>> fromXML_ListListDouble(XObjectElement xData, string xml_tag)
        {
            // Key names must match toXML_ListListDouble: the count under the tag, the sublist
            // sizes under "_num_i" + i, and the values under "_v" + i + "_" + j. Files written
            // before the "_" was added are read through the joined key.
            var count = xData.Item(xml_tag, 0);
            IList<IList<double>> vals_list = new List<IList<double>>(count);
            for (var i = 0; i < count; i++)
            {
                var count_i = xData.Item(xml_tag + "_num_i" + i.ToString(), 0);
                var sublist_vals_i = new List<double>(count_i);
                for (var j = 0; j < count_i; j++)
                {
                    var v = xData.Item(xml_tag + "_v" + i.ToString() + "_" + j.ToString(),
                        xData.Item(xml_tag + "_v" + i.ToString() + j.ToString(), 0.0));
                    sublist_vals_i.Add(v);
                }
                vals_list.Add(sublist_vals_i);
            }
            return vals_list;
        }

        protected void toXML_ListListDouble(XObjectElement xData, IList<IList<double>> vals, string xml_tag)
        {
            // A null outer list or sublist throws here.
            xData.Item(xml_tag, vals.Count);
            for (int i = 0; i < vals.Count(); i++)
            {
                xData.Item(xml_tag + "_num_i" + i.ToString(), vals[i].Count);
                for (var j = 0; j < vals[i].Count(); j++)
                {
                    xData.Item(xml_tag + "_v" + i.ToString() + "_" + j.ToString(), vals[i][j]);
                }
            }
        }
        protected IList<IList<IList<double>>> fromXML_ListListListDouble(XObjectElement xData, string xml_tag)
        {
            // Key names must match toXML_ListListListDouble: counts under "_num_i" + i and
            // "_num_ij" + i + "_" + j, and values under "_v" + i + "_" + j + "_" + k. Files
            // written before the "_" was added are read through the joined keys.
            var count = xData.Item(xml_tag, 0);
            IList<IList<IList<double>>> vals_list = new List<IList<IList<double>>>(count);
            for (int i = 0; i < count; i++)
            {
                var count_i = xData.Item( xml_tag + "_num_i" + i.ToString(), 0);
                var sublist_vals_i = new List<IList<double>>(count_i);
                for (var j = 0; j < count_i; j++)
                {
                    var count_ij = xData.Item(xml_tag + "_num_ij" + i.ToString() + "_" + j.ToString(),
                        xData.Item(xml_tag + "_num_ij" + i.ToString()+j.ToString(), 0));
                    var sublist_vals_ij = new List<double>(count_ij);
                    for (var k = 0; k < count_ij; k++)
                    {
                        var v = xData.Item(xml_tag + "_v" + i.ToString() + "_" + j.ToString() + "_" + k.ToString(),
                            xData.Item(xml_tag + "_v" + i.ToString()+j.ToString()+k.ToString(), 0.0));
                        sublist_vals_ij.Add(v);
                    }
                    sublist_vals_i.Add(sublist_vals_ij);
                }
                vals_list.Add(sublist_vals_i);
            }
            return vals_list;
        }
        protected void toXML_ListListListDouble(XObjectElement xData, IList<IList<IList<double>>> vals, string xml_tag)
        {
            xData.Item(xml_tag, vals.Count);
            for (int i = 0; i < vals.Count(); i++)
            {
                xData.Item(xml_tag + "_num_i" + i.ToString(), vals[i].Count);
                for (var j = 0; j < vals[i].Count(); j++)
                {
                    xData.Item(xml_tag + "_num_ij" + i.ToString() + "_" + j.ToString(), vals[i][j].Count);
                    for (var k = 0; k < vals[i][j].Count(); k++)
                    {
                        xData.Item(xml_tag + "_v" + i.ToString() + "_" + j.ToString() + "_" + k.ToString(), vals[i][j][k]);
                    }
                }
            }
        }
    }
}
