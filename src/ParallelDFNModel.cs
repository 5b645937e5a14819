/*
 * Builds one set of parallel planar fractures inside the parent set's box. Initialize derives
 * default sizes, spacing and normal distributions from the parent box. ResampleSpacing then draws
 * plane offsets, and CreateInfinitePlanes orients them by the dip model, shifts them so one passes
 * through the chosen location and sections the box into support regions. ResampleLength2 and
 * ResampleLength1 draw per-region row heights and tile widths. GenerateGeometry either meshes the
 * sections directly or tiles each region with quads separated by persistence gaps, clipping them
 * to the box when asked, and merges everything into one mesh in _Geometry. The sample lists,
 * meshes and regions are the state these steps share, and CloneData, toXML and fromXML copy or
 * store them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using Tooler;
using RFC;

using static System.Math;
using static devDept.Geometry.Utility;
using static DFN3DModel.Aux;

namespace DFN3DModel
{
    /// <summary>
    /// A stochastic DFN model whose fractures all lie on planes with one dip and dip direction,
    /// stacked at sampled spacings through the domain box.
    /// </summary>
    public class ParallelDFNModel : StochasticDFNModel
    {
        #region Constructors

        /// <summary>
        /// Class constructor.
        /// </summary>
        public ParallelDFNModel(DFNSetModel parent, string name) : base(parent, name, "ParallelModel")
        {
            // checks if parent model can handle child
            if (!IsPreConditionOK())
                return;

            // Initialize needs the parent's box corners, so it only runs after the precondition
            // check passes. On failure the model keeps its property defaults and null distribution
            // models.
            Initialize();

            // Builds the meshes from the samples Initialize has just drawn, so it must follow
            // Initialize.
            GenerateGeometry();
        }
        /// <summary>
        /// Class copy constructor.
        /// </summary>
        public ParallelDFNModel(DFNSetModel parent, ParallelDFNModel d) : base(parent, d)
        {
            // The copy path skips Initialize and GenerateGeometry entirely; every sample, mesh and
            // region comes from the source model through CloneData.
            CloneData(d);
        }
        /// <summary>
        /// Class copy constructor.
        /// </summary>
        public ParallelDFNModel(DFNSetModel parent, ParallelDFNModel d, string id) : this(parent, d)
        {
            // Same copy as the two-argument constructor, then the identifier is replaced so the
            // copy can be told apart from its source.
            ID = id;
        }

        #endregion Constructors


        #region Enumerators

        public override StochasticDFNType StochasticType => StochasticDFNType.PARALLEL;

        #endregion Enumerators


        #region Properties: Shape

        /// <summary>
        /// QUAD keeps the rectangular tile as it is; any other value makes the tiling routines
        /// refit each tile through FitShapeAsMesh.
        /// </summary>
        public ShapeType Shape { get; set; }

        /// <summary>
        /// Generates infinite planes clipped to the domain instead of finite polygons.
        /// </summary>
        public bool IsInfinitePlane { get; set; } = true;
  



        #endregion Properties: Components





        #region Properties: Dimension 1

        /// <summary>
        /// Enables generation of stochastic dimensions / trace length.
        /// </summary>
        /// <remarks>
        /// Do not support infinite planes.
        /// </remarks>
        public bool IsDimensionStochastic { get; set; } = false;
        /// <summary>
        /// Tile width along the support plane's X axis in the non-stochastic tiling. It is also the
        /// margin added on both sides of each region's extent, so the tiling starts and ends
        /// outside the region.
        /// </summary>
        public double Dimension1 { get; set; } = 10;

        /// <summary>
        /// Probability distribution model for the trace length (dimension 1).
        /// </summary>
        public DistributionModels Dimension1_DM { get; private set; } = null;

        /// <summary>
        /// Tile height along the support plane's Y axis in the non-stochastic tiling, and the Y
        /// margin around each region's extent.
        /// </summary>
        public double Dimension2 { get; set; } = 10;

        /// <summary>
        /// Probability distribution model for the trace length (dimension 2).
        /// </summary>
        public DistributionModels Dimension2_DM { get; private set; } = null;


        /// <summary>
        /// When true, plane offsets come from Spacing_DM instead of the fixed Spacing step.
        /// </summary>
        public bool IsSpacingStochastic { get; set; } = false;
        /// <summary>
        /// Fixed distance between consecutive plane offsets. A value of zero or less produces no
        /// planes, and it also sets the lower bound of the regeneration tolerance (Spacing / 100).
        /// </summary>
        public double Spacing { get; set; } = 1;
        public DistributionModels Spacing_DM { get; private set; } = null;


        public bool IsPersistence1Stochastic { get; set; } = false;
        /// <summary>
        /// Fraction of each tile cell taken by the fracture. A gap of (1 - persistence) × width
        /// comes before each tile, so 0.75 with a width of 10 leaves a 2.5 gap. Values are clamped
        /// to [0, 1] before use; Persistence2 plays the same role for rows.
        /// </summary>
        public double Persistence1 { get; set; } = 0.75;
        public DistributionModels Persistence1_DM { get; private set; } = null;
        public bool IsPersistence2Stochastic { get; set; } = false;
        public double Persistence2 { get; set; } = 0.75;
        public DistributionModels Persistence2_DM { get; private set; } = null;


        /// <summary>
        /// Represents the dip and dip-direction of the plane model.
        /// </summary>
        public DipDipDirectionPlaneModel DDR = new DipDipDirectionPlaneModel();


        #endregion Properties: Dimension 1



        #region Properties: Location

        /// <summary>
        /// Allows generation of random location for the parallel plane models.
        /// </summary>
        public bool IsInitialLocationStochastic { get; set; } = true;
        /// <summary>
        /// The point that one plane is made to pass through when IsInitialLocationStochastic is
        /// false. Initialize sets it to the centre of the parent box.
        /// </summary>
        public Point3D InitialLocation { get; set; } = new Point3D(0, 0, 0);
        
        /// <summary>
        /// The point used instead of InitialLocation when IsInitialLocationStochastic is true;
        /// ResampleRandomLocation redraws it.
        /// </summary>
        public Point3D RandomLocation { get; set; } = new Point3D(0, 0, 0);

        #endregion Properties: Location





        #region Members

        /// <summary>
        /// Plane offsets along the Z range of the widened domain, in ascending order for fixed
        /// spacing. CreateInfinitePlanes writes its alignment shift back into this list.
        /// </summary>
        private IList<double>                       _Spacing_Samples          = new List<double>();
        /// <summary>
        /// One list of row heights per support region, index-aligned with _Support_Regions.
        /// </summary>
        private IList<IList<double>>                _Length2_Samples          = new List<IList<double>>();
        /// <summary>
        /// For each support region and each of its rows, a list of tile widths. The shape
        /// [region][row][tile] must match _Length2_Samples for CreatePolygonsStochastic to index
        /// it.
        /// </summary>
        private IList<IList<IList<double>>>         _Length1_Samples          = new List<IList<IList<double>>>();
        /// <summary>
        /// The individual fracture meshes produced by the last generation or truncation;
        /// ConstructAggregateGeometry merges them and their count becomes the joint count.
        /// </summary>
        private IList<Mesh>                         _Polygons_As_Mesh         = new List<Mesh>();
        /// <summary>
        /// Sections of the domain box by each plane, reoriented by GetOrientedPolygons. The finite
        /// tilings and the length sampling both work on these regions.
        /// </summary>
        private IList<Region>                       _Support_Regions          = new List<Region>();
        
        private Random                              _Rnd                      = new Random();

        #endregion Members

        #region Methods

        /// <summary>
        /// Recolours the existing entities only; no geometry is rebuilt.
        /// </summary>
        public override void UpdateProperties()
        {
            foreach (Entity item in _Geometry)
                item.Color = _PropertyColor;
        }

        /// <summary>
        /// Rebuilds the meshes from the samples already stored, without drawing new spacing,
        /// lengths or location. Use RefreshGeometry when new random values are wanted.
        /// </summary>
        public override void UpdateGeometry()
        {
            _Geometry.Clear();
            BoxMin = null;
            BoxMax = null;

            // Extents must be refreshed before GenerateGeometry, because the box section, clipping
            // and tolerance all read _OuterBox values.
            SetExtents();

            GenerateGeometry();
        }

        /// <summary>
        /// Full regeneration path. The new extents come first because both resampling steps read
        /// the outer box. ResampleSpacing in turn rebuilds the support regions and, for finite
        /// planes, both length sample sets, before the meshes are made.
        /// </summary>
        public override void RefreshGeometry()
        {
            // The whole update procedure (e.g., including location sampling adjustments, etc)
            // should be conducted here, not UpdateGeometry
            _Geometry.Clear();
            BoxMin = null;
            BoxMax = null;

            SetExtents();
            // The location is redrawn before spacing so that CreateInfinitePlanes, called inside
            // ResampleSpacing, aligns the planes to the new point.
            ResampleRandomLocation();
            ResampleSpacing();

            GenerateGeometry();
        }

        /// <summary>
        /// Trims the geometry in direct proportion to <seealso cref="DFNSetModel"/> <seealso cref="BoundariesModel"/> extremes. <br></br>
        /// It applies its trimming considerations on the currently existing geometry.
        /// </summary>
        public override void TruncateGeometry()
        {
            // Refreshes the outer box from the parent so the truncation uses its current extremes.
            SetExtents();

            // Nothing is truncated when no fracture exists yet.
            if (_Polygons_As_Mesh is null ||  !_Polygons_As_Mesh.Any()) 
                return;

            // Infinite planes are not cut piece by piece. They are regenerated by sectioning the
            // new box, which yields planes already fitted to it.
            if (IsInfinitePlane)
            {
                _Geometry.Clear();
                GenerateGeometry();
                return;
            }

            // Finite polygons are cut against the new outer box. If none survives, the previous
            // _Geometry and joint count are left as they were.
            _Polygons_As_Mesh = TruncatePolygonsToOuter(_Polygons_As_Mesh.ToList().AsReadOnly());
            if (_Polygons_As_Mesh.Any())
            {
                _Geometry.Clear();
                ConstructAggregateGeometry();

                UpdateBoxCorners();
                if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
                    _ParentModel.UpdateBoxCorners();
                _NumberOfJoints = _Polygons_As_Mesh.Count;
            }
        }


        /// <summary>
        /// Generates a random location (for each infinite plane model, considering the normal along the major axis of the domain)
        /// constructed parallel and spaced from each other.
        /// </summary>
        public void ResampleSpacing()
        {
            // The Z range is widened by the full diagonal on both sides. A plane tilted at any dip
            // and shifted later can then still cross the box. For example, box Z from 0 to 10 with
            // a diagonal of 17.3 gives a range of -17.3 to 27.3.
            Size3D D = _OuterBoxSize;
            // Use the domain diagonal to safely ensure the arbitrary infinite plane intersects the box.
            // Sample location from _x0 to X_N that is limit in the normal direction.
            double z_min = _OuterBoxMin.Z - D.Diagonal;
            double z_max = _OuterBoxMax.Z + D.Diagonal;

            // In the stochastic case, the sampled deltas are chained from z_min, and the chain
            // stops at the first delta that would push the total past the widened range.
            if (IsSpacingStochastic)
            {
                IList<double> deltas = GetDiscretizationAlongLength(Spacing_DM, z_max - z_min);

                // Here we scale samples so that they satisfy the length of the box (D.Z atleast).
                double length = 0;
                // The list is seeded with z_min itself, so it always holds at least one offset
                // even if every delta is too long.
                List<double> scaled_deltas = new List<double>(deltas.Count + 2);      // +2 for midpoint, external boundary
                scaled_deltas.Add(z_min);
                for (int i = 0; i < deltas.Count; i++)
                {
                    double delta = deltas[i];

                    double z = scaled_deltas.Last() + delta;
                    length += delta;

                    // The check uses the accumulated length rather than z. The last kept offset is
                    // therefore always within z_max.
                    if (length > z_max - z_min)
                        break;

                    scaled_deltas.Add(z);
                }
                _Spacing_Samples.Clear();
                _Spacing_Samples = scaled_deltas;
            }
            else
            {
                _Spacing_Samples.Clear();

                // A spacing of zero or less would never move forward, so it gives no planes.
                for (double v = z_min; Spacing > 0 && v < z_max; v += Spacing)
                    _Spacing_Samples.Add(v);
            }



            // The planes and support regions are rebuilt from the new offsets before lengths are
            // drawn, because the length ranges are measured on those regions.
            CreateInfinitePlanes();
            ResampleLength2(); // Length 2 does not depend on Length 1, but Length 1 depends on length 2.
        }


        /// <summary>
        /// Generates random persistences for the dimension 2 of plane models.
        /// </summary>
        public void ResampleLength2() // dimension 2
        {
            // Infinite planes have no tiling, so no row heights are needed.
            if (IsInfinitePlane)
                return;

            List<IList<double>> length_samples = new List<IList<double>>(_Support_Regions.Count);
            foreach (Region pl in _Support_Regions)
            {
                Plane p = pl.Plane.Clone() as Plane;
                // Measures the region's extent in the region plane's own 2D coordinates, so Y here
                // is the row direction used by the tiling.
                GetSizeOnPlane(pl.BoxMin, pl.BoxMax, p, out Point2D p_min, out Point2D p_max);

                double mean = Dimension2_DM.Distribution.Mean;
                // The range is widened by one mean length on each side, matching the margins used
                // in CreatePolygonsStochastic, so rows can start outside the region. For example,
                // Y from 0 to 30 with a mean of 10 gives a length of 50 to fill.
                double length_low = p_min.Y - mean;
                double length_up = p_max.Y + mean;
                IList<double> length_samples_i = GetDiscretizationAlongLength(Dimension2_DM, length_up - length_low);

                length_samples.Add(length_samples_i);
            }

            _Length2_Samples.Clear();
            _Length2_Samples = length_samples;

            // Widths are always redrawn after heights, because ResampleLength1 makes one width
            // list per row height.
            ResampleLength1();
        }

        /// <summary>
        /// Generates random simulation lengths for the dimension 1 of plane models.
        /// </summary>
        public void ResampleLength1() // dimension 1
        {
            if (IsInfinitePlane)
                return;

            // If heights are missing for some region, they are rebuilt first. ResampleLength2
            // calls back into this method afterwards, so the widths are produced there and this
            // call stops.
            if (_Length2_Samples.Count < _Support_Regions.Count)
            {
                ResampleLength2();
                return;
            }

            List<IList<IList<double>>> length_samples = new List<IList<IList<double>>>(_Support_Regions.Count);
            for (int i = 0; i < _Support_Regions.Count; i++)
            {
                Region pl = _Support_Regions[i];
                Plane p = pl.Plane.Clone() as Plane;

                GetSizeOnPlane(pl.BoxMin, pl.BoxMax, p, out Point2D p_min, out Point2D p_max);

                // The X range is widened by the mean width on each side, mirroring the Y handling
                // in ResampleLength2.
                var mean = Dimension1_DM.Distribution.Mean;
                var x_l = p_min.X - mean;
                var x_u = p_max.X + mean;

                // One independent list of widths is drawn per row, so rows of the same region get
                // different tile widths.
                List<IList<double>> temp = new List<IList<double>>(_Length2_Samples[i].Count());
                foreach (var dim2_i in _Length2_Samples[i])
                {
                    var length_samples_i = GetDiscretizationAlongLength(Dimension1_DM, x_u - x_l);

                    temp.Add(length_samples_i);
                }
                length_samples.Add(temp);
            }

            _Length1_Samples.Clear();
            _Length1_Samples = length_samples;
        }


        /// <summary>
        /// Shallow copy.
        /// </summary>
        public override object Clone(DFNSetModel parent_model)
        {
            // The new instance runs the full constructor, including Initialize and generation.
            // CloneData then overwrites all of that state with copies from this model. Despite the
            // summary, the lists are copied element by element and the meshes and regions are
            // cloned.
            ParallelDFNModel clone = new ParallelDFNModel(parent_model, Name);
            clone.CloneData(this);
            return clone;

        }

        protected override void CloneData(ToolData other)
        {
            // Returns silently for any other model type, leaving this instance unchanged.
            if (!(other is ParallelDFNModel))
                return;

            base.CloneData(other);

            var p_model = other as ParallelDFNModel;
            Shape = p_model.Shape;
            IsInfinitePlane = p_model.IsInfinitePlane;

            IsDimensionStochastic = p_model.IsDimensionStochastic;
            Dimension1 = p_model.Dimension1;
            Dimension2 = p_model.Dimension2;
            // Distribution models and the dip model are rebuilt through their copy constructors,
            // so later edits to the clone do not reach the source's objects.
            Dimension1_DM = new DistributionModels(p_model.Dimension1_DM);
            Dimension2_DM = new DistributionModels(p_model.Dimension2_DM);

            IsSpacingStochastic = p_model.IsSpacingStochastic;
            Spacing = p_model.Spacing;
            Spacing_DM = new DistributionModels(p_model.Spacing_DM);

            IsPersistence1Stochastic = p_model.IsPersistence1Stochastic;
            Persistence1 = p_model.Persistence1;
            Persistence1_DM = new DistributionModels(p_model.Persistence1_DM);
            IsPersistence2Stochastic = p_model.IsPersistence2Stochastic;
            Persistence2 = p_model.Persistence2;
            Persistence2_DM = new DistributionModels(p_model.Persistence2_DM);
            DDR = new DipDipDirectionPlaneModel(p_model.DDR);

            IsInitialLocationStochastic = p_model.IsInitialLocationStochastic;
            InitialLocation = new Point3D(p_model.InitialLocation.X, p_model.InitialLocation.Y, p_model.InitialLocation.Z);
            RandomLocation = new Point3D(p_model.RandomLocation.X, p_model.RandomLocation.Y, p_model.RandomLocation.Z);

            // Nested sample lists are copied level by level, so each row list belongs to the clone
            // alone.
            _Spacing_Samples = new List<double>(p_model._Spacing_Samples);
            _Length2_Samples = new List<IList<double>>();
            foreach (IList<double> item in p_model._Length2_Samples)
                _Length2_Samples.Add(new List<double>(item));

            

            _Length1_Samples = new List<IList<IList<double>>>();
            foreach (IList<IList<double>> li in p_model._Length1_Samples)
            {
                List<IList<double>> temp = new List<IList<double>>();
                foreach (var i in li)
                    temp.Add(new List<double>(i));

                _Length1_Samples.Add(temp);
            }

            _Polygons_As_Mesh = new List<Mesh>();
            foreach (var item in p_model._Polygons_As_Mesh)
                _Polygons_As_Mesh.Add(item.Clone() as Mesh);




            // The tolerance is computed after Spacing, Spacing_DM and IsSpacingStochastic were
            // copied, so it follows the source's spacing. The box size comes from this model.
            double tol = GetRegenTol();

            _Support_Regions = new List<Region>();
            foreach (var item in p_model._Support_Regions)
            {
                // Each cloned region is regenerated with that tolerance before it is stored.
                Region t = item.Clone() as Region;
                t.Regen(tol);
                _Support_Regions.Add(t);
            }
        }


        /// <summary>
        /// Restores everything toXML writes under the same keys. Scalar reads fall back to the
        /// current value when a key is absent.
        /// </summary>
        public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.fromXML(xData, xDoc);

            // The base fields are read first, then this model's own fields.
            Shape = xData.Item<ShapeType>("Shape", Shape);
            IsInfinitePlane = xData.Item("IsInfinitePlane", IsInfinitePlane);

            IsDimensionStochastic = xData.Item("IsDimensionStochastic", IsDimensionStochastic);
            Dimension1 = xData.Item("Dimension1", Dimension1);
            Dimension2 = xData.Item("Dimension2", Dimension2);
            Dimension1_DM = fromXML_DistributionModel(xData, xDoc, "Dimension1_DM");
            Dimension2_DM = fromXML_DistributionModel(xData, xDoc, "Dimension2_DM");

            IsSpacingStochastic = xData.Item("IsSpacingStochastic", IsSpacingStochastic);
            Spacing = xData.Item("Spacing", Spacing);
            Spacing_DM = fromXML_DistributionModel(xData, xDoc, "Spacing_DM");

            IsPersistence1Stochastic = xData.Item("IsPersistence1Stochastic", IsPersistence1Stochastic);
            Persistence1 = xData.Item("Persistence1", Persistence1);
            Persistence1_DM = fromXML_DistributionModel(xData, xDoc, "Persistence1_DM");

            IsPersistence2Stochastic = xData.Item("IsPersistence2Stochastic", IsPersistence2Stochastic);
            Persistence2 = xData.Item("Persistence2", Persistence2);
            Persistence2_DM = fromXML_DistributionModel(xData, xDoc, "Persistence2_DM");

            DDR = fromXML_DDR(xData, xDoc, "DDR_PlaneModel");



            IsInitialLocationStochastic = xData.Item("IsInitialLocationStochastic", IsInitialLocationStochastic);
            double x = xData.Item("InitialLocation_X", InitialLocation.X);
            double y = xData.Item("InitialLocation_Y", InitialLocation.Y);
            double z = xData.Item("InitialLocation_Z", InitialLocation.Z);
            InitialLocation = new Point3D(x, y, z);
            double r_x = xData.Item("RandomLocation_X", RandomLocation.X);
            double r_y = xData.Item("RandomLocation_Y", RandomLocation.Y);
            double r_z = xData.Item("RandomLocation_Z", RandomLocation.Z);
            RandomLocation = new Point3D(r_x, r_y, r_z);

            // Restoring the stored samples, meshes and regions means a later UpdateGeometry reuses
            // them rather than drawing new random values.
            _Spacing_Samples = fromXML_ListDouble(xData, "_Spacing_Samples");
            _Length2_Samples = fromXML_ListListDouble(xData, "_Length2_Samples");
            _Length1_Samples = fromXML_ListListListDouble(xData, "_Length1_Samples");
            _Polygons_As_Mesh = fromXML_ListEntity<Mesh>(xData, xDoc, "_Polygons_As_Mesh");
            _Support_Regions = fromXML_ListEntity<Region>(xData, xDoc, "_Support_Regions");
        }

        /// <summary>
        /// The key names written here must stay identical to those fromXML reads, or saved models
        /// will load with defaults.
        /// </summary>
        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);

            // The point coordinates are written as separate X, Y and Z items, and fromXML rebuilds
            // the points from them.
            xData.Item<ShapeType>("Shape", Shape);
            xData.Item("IsInfinitePlane", IsInfinitePlane);

            xData.Item("IsDimensionStochastic", IsDimensionStochastic);
            xData.Item("Dimension1", Dimension1);
            xData.Item("Dimension2", Dimension2);
            toXML_DistributionModel(xData, xDoc, Dimension1_DM, "Dimension1_DM");
            toXML_DistributionModel(xData, xDoc, Dimension2_DM, "Dimension2_DM");

            xData.Item("IsSpacingStochastic", IsSpacingStochastic);
            xData.Item("Spacing", Spacing);
            toXML_DistributionModel(xData, xDoc, Spacing_DM, "Spacing_DM");

            xData.Item("IsPersistence1Stochastic", IsPersistence1Stochastic);
            xData.Item("Persistence1", Persistence1);
            toXML_DistributionModel(xData, xDoc, Persistence1_DM, "Persistence1_DM");

            xData.Item("IsPersistence2Stochastic", IsPersistence2Stochastic);
            xData.Item("Persistence2", Persistence2);
            toXML_DistributionModel(xData, xDoc, Persistence2_DM, "Persistence2_DM");

            toXML_DDR(xData, xDoc, DDR, "DDR_PlaneModel");


            xData.Item("IsInitialLocationStochastic", IsInitialLocationStochastic);
            xData.Item("InitialLocation_X", InitialLocation.X);
            xData.Item("InitialLocation_Y", InitialLocation.Y);
            xData.Item("InitialLocation_Z", InitialLocation.Z);
            xData.Item("RandomLocation_X", RandomLocation.X);
            xData.Item("RandomLocation_Y", RandomLocation.Y);
            xData.Item("RandomLocation_Z", RandomLocation.Z);

            // The sample lists and the per-fracture meshes and regions are written too, so a
            // reload keeps the exact realisation instead of a new draw.
            toXML_ListDouble(xData, _Spacing_Samples, "_Spacing_Samples");
            toXML_ListListDouble(xData, _Length2_Samples, "_Length2_Samples");
            toXML_ListListListDouble(xData, _Length1_Samples, "_Length1_Samples");
            toXML_ListEntity<Mesh>(xData, xDoc, _Polygons_As_Mesh, "_Polygons_As_Mesh");
            toXML_ListEntity<Region>(xData, xDoc, _Support_Regions, "_Support_Regions");
            
            return xData;
        }

        #endregion Methods

        #region Aux Methods for Constructors Calling

        /// <summary>
        /// Initializes this DFN model and their properties.
        /// </summary>
        private void Initialize()
        {
            // Initial boundary box extremes.
            Point3D O_min = _ParentModel.BoxMin;
            // All defaults are scaled to the parent box. A 100 × 50 × 20 box gives Dimension1 =
            // 20, Dimension2 = 10 and Spacing = round(6.67) = 7.
            Point3D O_max = _ParentModel.BoxMax;
            Size3D D = new Size3D(O_min, O_max);

            Dimension1 = D.X / 5;
            Dimension2 = D.Y / 5;
            // Spacing never falls below 1, even in a very thin box where D.Z / 3 rounds to 0.
            Spacing = Max(Round(D.Z / 3), 1);
            // The default anchor point is the centre of the parent box.
            InitialLocation = (O_min + O_max) / 2;
            // Runs while both stochastic flags are still false, so it reads the plain dimension
            // and spacing values rather than the distribution models.
            ResampleRandomLocation();

            // Extents are set before ResampleSpacing at the end, which reads the outer box.
            SetExtents();

            //
            // Setting default Distribution Models
            //


            // Dimension 1
            double stdev = 0.3 * Dimension1;
            // Each default distribution is normal with a mean equal to the plain value, a standard
            // deviation of 0.3 × mean, and its last two parameters at 3 standard deviations.
            // Dimension1 = 20 gives stdev 6 and 18 for both.
            double v = 3 * stdev;
            double truncationExtent = 3 * stdev;

            Dimension1_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters
                (Dimension1, stdev, v, truncationExtent));

            // Dimension 2
            stdev = 0.3 * Dimension2;
            v = 3 * stdev;
            truncationExtent = 3 * stdev;

            Dimension2_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(Dimension2, stdev, v,
                truncationExtent));

            stdev = 0.3 * Spacing;
            v = 3 * stdev;
            truncationExtent = 3 * stdev;
            Spacing_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(Spacing, stdev, v,
                truncationExtent));

            // Both persistence distributions default to a mean of 0.5 with a standard deviation of
            // 0.1.
            Persistence1_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(0.5, 0.1, 0.3, 0.3));
            Persistence2_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(0.5, 0.1, 0.3, 0.3));

            // Default orientation: dip 45, dip direction 90.
            DDR.Dip = 45;
            DDR.DipDirection = 90;


            // Comes last because it needs the extents, the spacing distribution and, for finite
            // planes, Dimension2_DM and Dimension1_DM.
            ResampleSpacing();
        }

        private void GenerateGeometry()
        {
            // The same tolerance is used to mesh the infinite plane regions.
            double tol = GetRegenTol();

            // The infinite-plane flag wins over the dimension flag. Infinite planes mesh the box
            // sections returned by CreateInfinitePlanes; otherwise the fixed or sampled tiling is
            // used.
            _Polygons_As_Mesh = IsInfinitePlane ?
                CreateInfinitePlanes().Select(p => p.ConvertToMesh(tol, Mesh.natureType.Smooth)).ToList() :
                !IsDimensionStochastic ? CreatePolygons() : CreatePolygonsStochastic();

            // The box corners change only when at least one fracture was made; the joint count
            // always follows the new fractures. The parent corners are filled in only if it has
            // none yet.
            if (_Polygons_As_Mesh.Any())
            {
                ConstructAggregateGeometry();

                UpdateBoxCorners();
                if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
                    _ParentModel.UpdateBoxCorners();
            }
            // Set even when nothing was made, so an empty realisation reports zero joints.
            _NumberOfJoints = _Polygons_As_Mesh.Count;
        }

        /// <summary>
        /// Applies properly all settings to this model.
        /// </summary>
        /// <remarks>
        /// Called once after the generation of <seealso cref="_Polygons_As_Mesh"/> collection.
        /// </remarks>
        private void ConstructAggregateGeometry()
        {
            // An empty list adds nothing to _Geometry, so callers that cleared _Geometry are left
            // with no entity.
            if (!_Polygons_As_Mesh.Any())
                return;

            // All fractures become one merged mesh on a layer named after the model and coloured
            // by layer, so UpdateProperties only needs to recolour it.
            var mesh = Aux.ConcatMeshes(_Polygons_As_Mesh);
            mesh.LayerName = Name;
            mesh.ColorMethod = colorMethodType.byLayer;
            mesh.Color = _PropertyColor;
            _Geometry.Add(mesh);
        }


        // pl:  infinite planes
        private IList<Region> CreateInfinitePlanes()
        {
            // The reference plane starts as the XY plane at the box's minimum corner and is then
            // rotated about that corner by the dip model. Offsets are measured from
            // _OuterBoxMin.Z, so an offset equal to that Z places the plane at the corner.
            var p = devDept.Geometry.Plane.XY;
            p.Translate(_OuterBoxMin.X, _OuterBoxMin.Y, _OuterBoxMin.Z);
            var tRotation = GetOrientationTransformation(DDR, p.Origin);
            p.TransformBy(tRotation);

            

            var brep = GetOuterBoxAsBrep();
            double tol = GetRegenTol();


            // Locate the sample whose plane is closest to the initial location.
            Point3D l = IsInitialLocationStochastic ? RandomLocation : InitialLocation;
            double distOpt = double.MaxValue;
            // Finds, among all offsets, the plane nearest to the target point, keeping the
            // distance returned with its sign rather than its absolute value.
            for (int i = 0; i < _Spacing_Samples.Count; i++)
            {
                var v = _Spacing_Samples[i];
                var pi = Aux.TranslatePlane(p, v - _OuterBoxMin.Z);
                var d = pi.DistanceTo(l);
                if (Abs(d) < Abs(distOpt))   distOpt = d;
            }
            // Adding that distance to every offset moves the whole stack together, so the spacing
            // between planes is unchanged. The shift is stored back into _Spacing_Samples, so each
            // call starts from the previously shifted values.
            for (int i = 0; i < _Spacing_Samples.Count; i++)
            {
                _Spacing_Samples[i] += distOpt;                         // Shift samples so that one plane passes through the initial location.
            }



            // Sections the box with each shifted plane; planes that miss the box are skipped.
            List<Region> pl = new List<Region>(_Spacing_Samples.Count);
            for (int i = 0; i < _Spacing_Samples.Count; i++)
            {
                var v = _Spacing_Samples[i];
                Plane pi = Aux.TranslatePlane(p, v - _OuterBoxMin.Z);

                try
                {
                    var curves = brep.Section(pi, tol);
                    if (curves is null || !curves.Any())
                    {
                        // An empty section before any hit means the stack has not reached the box
                        // yet. An empty section after a hit means it has passed beyond it, so the
                        // loop stops.
                        if (pl.Any()) break;
                        else continue;
                    }

                    // If the raw section curves do not form a valid region, a closed contour is
                    // extracted from them. If none can be found, that plane is dropped.
                    var r = new Region(curves, pi);
                    if (r is null || !r.IsValid())
                    {
                        if (Aux.TryGetClosedContour(curves, out var c))
                            r = new Region(c, pi);
                        else    continue;
                    }

                    r.Regen(tol);
                    pl.Add(r);
                }
                catch (Exception) { }
            }

            // The tilings use the reoriented copies kept in _Support_Regions, while the
            // unreoriented list is returned for meshing infinite planes.
            _Support_Regions = Aux.GetOrientedPolygons(pl, tol);
            return pl;
        }

        private IList<Mesh> CreatePolygons()
        {
            // Tiles each support region with Dimension1 × Dimension2 cells, row by row along the
            // plane's Y axis and tile by tile along its X axis.
            List<Mesh> pl = new List<Mesh>();

            for (int index = 0; index < _Support_Regions.Count; index++)
            {
                // get dimensions
                Region r = _Support_Regions[index];

                Plane p = r.Plane.Clone() as Plane;
                GetSizeOnPlane(r.BoxMin, r.BoxMax, p, out Point2D p_min, out Point2D p_max);

                // The extent is widened by one tile on each side so the cells cover the region's
                // border.
                double X = p_min.X - Dimension1;
                double X_MAX = p_max.X + Dimension1;
                double Y = p_min.Y - Dimension2;
                double Y_MAX = p_max.Y + Dimension2;
                // Caps the number of tiles per row. For example, X from 0 to 20 with Dimension1 =
                // 5 gives X = -5, X_MAX = 25 and count_x = round(30 / 5) = 6.
                int count_x = Convert.ToInt32(Round((X_MAX - X) / Dimension1));
                int count_y = Convert.ToInt32(Round((Y_MAX - Y) / Dimension2));


                double y = Y;
                for (int i = 0; i < count_y; i++)
                {
                    // Rows also stop as soon as the running Y passes the widened top, which can
                    // happen before count_y once gaps are added.
                    if (y > Y_MAX)
                        break;

                    double d_dim_a = Dimension2;
                    // Each row first advances Y by the persistence gap. The value is clamped to
                    // [0, 1]; a NaN sample fails the range test and adds no gap.
                    double v = Max(Min(IsPersistence2Stochastic ? 
                        Persistence2_DM.Distribution.GetTruncatedSample() : Persistence2, 1), 0);
                    if (0 <= v && v <= 1)
                        y += (1 - v) * Dimension2;


                    double x = X;
                    for (int j = 0; j < count_x; j++)
                    {
                        if (x > X_MAX) break;
                        double d_dim_b = Dimension1;
                        double k = Max(Min(IsPersistence1Stochastic ? 
                            Persistence1_DM.Distribution.GetTruncatedSample() : Persistence1, 1), 0);
                        if (0 <= k && k <= 1)
                            x += (1 - k) * Dimension1;

                        // Each tile is placed after its gap. With Persistence1 = 0.75 and
                        // Dimension1 = 5 in the example above, tiles start at -3.75, 2.5, 8.75, 15
                        // and 21.25. The sixth start would be at 26.25, which is past X_MAX, so
                        // the row holds 5 tiles.
                        Mesh mesh = MakeQuadAsMesh(p, new Point2D(x, y), d_dim_b, d_dim_a, out IList<Point3D> mesh_corners,
                            out ICurve pc);
                        
                        if (mesh is null)
                            continue;

                        // Without clipping, every valid tile is kept whole, even where it sticks
                        // out of the box.
                        if (!_ParentModel.ClipDFNsToBoundingBox)
                        {
                            mesh = Shape == ShapeType.QUAD ? mesh : FitShapeAsMesh(Shape, pc, p, d_dim_b, d_dim_a);
                            if (mesh.IsValid())
                                pl.Add(mesh);
                            x += d_dim_b;
                            continue;
                        }

                        // The inside/outside test uses the rectangular tile's corners, before any
                        // shape fitting.
                        var (wholly_inside, outside) = ArePointsInsideOutside(_OuterBoxMin, _OuterBoxMax, mesh_corners);

                        if (outside)
                        {
                            x += d_dim_b;
                            continue;
                        }


                        // Non-quad shapes are fitted only for tiles that are not wholly outside.
                        mesh = Shape == ShapeType.QUAD ? mesh : FitShapeAsMesh(Shape, pc, p, d_dim_b, d_dim_a);
                        if (!mesh.IsValid())
                        {
                            x += d_dim_b;
                            continue;
                        }

                        // Now we have a polygon entirely enclosed or crossing the domain.
                        if (wholly_inside)
                            pl.Add(mesh);
                        else
                        {
                            // Tiles crossing the box boundary are kept only if they can be clipped
                            // to the box volume, and then only the clipped part is kept.
                            if (CanClipPolygonAsMeshToVolume(_OuterBox, mesh, out Mesh smesh))
                                pl.Add(smesh);
                        }
                        // Every kept or skipped tile past the null check advances X by its full
                        // width, so the next gap starts after this cell.
                        x += d_dim_b;
                    }
                    // The next row begins one tile height above this row's gap-shifted start.
                    y += d_dim_a;
                }
            }
            return pl;
        }

        private IList<Mesh> CreatePolygonsStochastic()
        {
            // Same tiling as CreatePolygons, but every row height and tile width comes from the
            // stored samples instead of the fixed dimensions.
            if (!IsDimensionStochastic)
                return new List<Mesh>();

            List<Mesh> pl = new List<Mesh>();

            for (int index = 0; index < _Support_Regions.Count; index++)
            {
                // Regions without height samples are left untiled.
                if (index >= _Length2_Samples.Count) continue;

                // get dimensions
                Region r = _Support_Regions[index];

                Plane p = r.Plane.Clone() as Plane;
                GetSizeOnPlane(r.BoxMin, r.BoxMax, p, out Point2D p_min, out Point2D p_max);

                // The margins use the distribution means, matching the ranges ResampleLength2 and
                // ResampleLength1 sampled over.
                double mean_length1 = Dimension1_DM.Distribution.Mean;
                double mean_length2 = Dimension2_DM.Distribution.Mean;
                double X = p_min.X - mean_length1;
                double X_MAX = p_max.X + mean_length1;
                double Y = p_min.Y - mean_length2;
                double Y_MAX = p_max.Y + mean_length2;


                double y = Y;
                var len2 = _Length2_Samples[index];
                // The number of rows equals the stored heights for this region, and each row reads
                // its own width list from _Length1_Samples at the same row index.
                for (int i = 0; i < len2.Count(); i++)
                {
                    if (y > Y_MAX)
                        break;

                    var d_dim_a = len2[i];
                    double v = Max(Min(IsPersistence2Stochastic ?
                        Persistence2_DM.Distribution.GetTruncatedSample() : Persistence2, 1), 0);
                    if (0 <= v && v <= 1)
                        y += (1 - v) * d_dim_a;


                    double x = X;
                    // Relies on _Length1_Samples having the same region and row layout as
                    // _Length2_Samples, which ResampleLength1 builds.
                    var len1 = _Length1_Samples[index][i];
                    for (int j = 0; j < len1.Count; j++)
                    {
                        if (x > X_MAX) break;

                        var d_dim_b = len1[j];
                        double k = Max(Min(IsPersistence1Stochastic ?
                            Persistence1_DM.Distribution.GetTruncatedSample() : Persistence1, 1), 0);
                        if (0 <= k && k <= 1)
                            x += (1 - k) * d_dim_b;

                        Mesh mesh = MakeQuadAsMesh(p, new Point2D(x, y), d_dim_b, d_dim_a, out IList<Point3D> mesh_corners,
                            out ICurve pc);

                        if (mesh is null)
                            continue;

                        if (!_ParentModel.ClipDFNsToBoundingBox)
                        {
                            mesh = Shape == ShapeType.QUAD ? mesh : FitShapeAsMesh(Shape, pc, p, d_dim_b, d_dim_a);
                            if (mesh.IsValid())
                                pl.Add(mesh);
                            x += d_dim_b;
                            continue;
                        }

                        (bool wholly_inside, bool outside) = ArePointsInsideOutside(_OuterBoxMin, _OuterBoxMax, mesh_corners);

                        if (outside)
                        {
                            x += d_dim_b;
                            continue;
                        }
                            
                        mesh = Shape == ShapeType.QUAD ? mesh : FitShapeAsMesh(Shape, pc, p, d_dim_b, d_dim_a);
                        if (!mesh.IsValid())
                        {
                            x += d_dim_b;
                            continue;
                        }

                        // Now we have a polygon entirely enclosed or crossing the domain.
                        if (wholly_inside)
                            pl.Add(mesh);
                        else
                        {
                            if (CanClipPolygonAsMeshToVolume(_OuterBox, mesh, out Mesh smesh))
                                pl.Add(smesh);
                        }

                        x += d_dim_b;
                    }
                    y += d_dim_a;
                }
            }
            return pl;
        }


        #endregion Aux Methods for Constructors Calling

        #region Helper Methods

        /// <summary>
        /// Generates a 'tolerance' the program will need in the near future (given the volume to be analized - or more rigurously
        /// the bounding box that represents the volume of the DFN Model).
        /// </summary>
        /// <returns></returns>
        private double GetRegenTol()
        {
            Size3D D = _OuterBoxSize;
            // The tolerance is one hundredth of the fixed or mean spacing, but never less than one
            // thousandth of the box diagonal. For example, spacing 2 with a diagonal of 100 gives
            // max(0.1, 0.02) = 0.1.
            double tol = (IsSpacingStochastic ? Spacing_DM.Distribution.Mean : Spacing) / 100;
            tol = Max(D.Diagonal / 1000, tol);

            return tol;
        }

        /// <summary>
        /// Generates random location for the initial infinite plane placed on the scenario. 
        /// </summary>
        private void ResampleRandomLocation()
        {
            // Procedures to compute a random location 

            double x = _Rnd.NextDouble();
            double y = _Rnd.NextDouble();
            double z = _Rnd.NextDouble();

            // Uses the plain sizes or the distribution means, following the same flags as the
            // tiling.
            var m_1 = IsDimensionStochastic ? Dimension1_DM.Distribution.Mean : Dimension1;
            var m_2 = IsDimensionStochastic ? Dimension2_DM.Distribution.Mean : Dimension2;
            var m_3 = IsSpacingStochastic ? Spacing_DM.Distribution.Mean : Spacing;

            // Each coordinate is drawn from the box minimum over at most one mean size, capped by
            // the box size and with negative means treated as 0. With box Z from 0 to 20 and
            // spacing 7, z falls in [0, 7).
            x = _OuterBoxMin.X + x * Min(_OuterBoxSize.X, Max(m_1, 0));
            y = _OuterBoxMin.Y + y * Min(_OuterBoxSize.Y, Max(m_2, 0));
            z = _OuterBoxMin.Z + z * Min(_OuterBoxSize.Z, Max(m_3, 0));
            
            RandomLocation = new Point3D(x, y, z);
        }

        #endregion Helper Methods
    }
}
