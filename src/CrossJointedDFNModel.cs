/*
 * Generates a layered joint network inside the parent model's outer box: bedding planes stacked at
 * sampled spacings, each slab between two bedding planes cut into rows and columns by two
 * perpendicular cross-joint sets. The generation chain runs ResampleSpacing, then
 * CreateSupportRegions, ResampleLength2 and ResampleLength1 to fill the sample lists, after which
 * GenerateGeometry turns them into meshes through CreateCrossJointsCondense and
 * ConstructAggregateGeometry. Every produced mesh passes through ClipCrossJoint and
 * SetCrossJointParts, which sort its triangles by normal into the shared bedding, CJ1 and CJ2 part
 * lists. Those part lists drive the aggregate display geometry, the joint count and the
 * per-property grouping returned by GetTessellatedEntities.
 */
using Aux = DFN3DModel.Aux;
using devDept.Graphics;
using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Eyeshot.Translators;
using devDept.Geometry;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Concurrent;
using System.Drawing;
using RFC;
using Tooler;
using Sci=MathNet.Numerics.Statistics;
using DFN = DFN3DModel.Aux;
using MathNet.Numerics;
using static System.TupleExtensions;

namespace DFN3DModel
{
    public class CrossJointedDFNModel : StochasticDFNModel
    {
        /// <summary>
        /// Only the bedding orientation is read when building planes and normals; it rotates the
        /// support planes and the three reference normals.
        /// </summary>
        public DipDipDirectionPlaneModel Bedding_Orientation = new DipDipDirectionPlaneModel();
        public DipDipDirectionPlaneModel CrossJoint1_Orientation = new DipDipDirectionPlaneModel();
        public DipDipDirectionPlaneModel CrossJoint2_Orientation = new DipDipDirectionPlaneModel();
        /// <summary>
        /// Absolute positions of the bedding planes along the stacking direction, the first being
        /// the start point of the sampled range and each next one the previous plus a sampled
        /// spacing.
        /// </summary>
        private IList<double> _Spacing_Samples = new List<double>();
        /// <summary>
        /// One list per support region of row steps along the plane's local Y, sampled from
        /// CrossJoint2_DM.
        /// </summary>
        private IList<IList<double>> _Length2_Samples = new List<IList<double>>();
        /// <summary>
        /// Indexed [region][row]: step lists along the plane's local X, one per entry of
        /// _Length2_Samples for the same region, sampled from CrossJoint1_DM.
        /// </summary>
        private IList<IList<IList<double>>> _Length1_Samples = new List<IList<IList<double>>>();
        /// <summary>
        /// Convex slab outlines, one per bedding plane, built by CreateSupportRegions; region i and
        /// region i+1 bound one layer.
        /// </summary>
        private IList<Region> _Support_Regions = new List<Region>();
        /// <summary>
        /// Every clipped and classified mesh produced for the model; TruncateGeometry re-clips this
        /// list when the box changes.
        /// </summary>
        private IList<Mesh> _CrossJoints = new List<Mesh>();
        /// <summary>
        /// Filled as a side effect of SetCrossJointParts, so they hold triangles only from meshes
        /// that passed through it since the last Clear.
        /// </summary>
        private IList<Mesh> _BeddingPart = new List<Mesh>();
        private IList<Mesh> _CJ1Part = new List<Mesh>();
        private IList<Mesh> _CJ2Part = new List<Mesh>();
        /// <summary>
        /// Reference normals used to classify triangles; CreateCrossJointsCondense resets them to
        /// the axes and rotates them by the bedding orientation before any classification.
        /// </summary>
        private Vector3D _BeddingNormal = new Vector3D(0, 0, 1);
        private Vector3D _CrossJ1Normal = new Vector3D(0, 1, 0);
        private Vector3D _CrossJ2Normal = new Vector3D(1, 0, 0);
        private Color _CrossJ1Color;
        private Color _CrossJ2Color;

        /// <summary>
        /// When IsPreConditionOK fails the object keeps its field defaults, with no distributions,
        /// samples or geometry.
        /// </summary>
        public CrossJointedDFNModel(
            DFNSetModel parent, string name)
            : base(parent, name, _dfn_3d_type)
        {
            if (!IsPreConditionOK())
                return;

            // default properties
            CrossJoint1PropertyID = parent.DefaultPropertyID;
            _CrossJ1Color = parent.DefaultPropertyColor;
            CrossJoint2PropertyID = parent.DefaultPropertyID;
            _CrossJ2Color = parent.DefaultPropertyColor;
            
            // Initialize builds the distributions and samples that GenerateGeometry reads, so it
            // must run first; it also overwrites both cross-joint IDs with DFNPropertyID, while
            // the colours set just above remain.
            Initialize();
            GenerateGeometry();
        }

        /// <summary>
        /// Copies base data through the base constructor and then deep-copies all cross-joint
        /// state; no resampling or regeneration is done.
        /// </summary>
        public CrossJointedDFNModel(DFNSetModel parent, CrossJointedDFNModel d)
            : base(parent, d)
        {
            CloneData(d);
        }
        /// <summary>
        /// Same copy as the previous constructor, then replaces the ID with the given one.
        /// </summary>
        public CrossJointedDFNModel(DFNSetModel parent, CrossJointedDFNModel d, string id)
            : this(parent, d)
        {
            this.ID = id;
        }

        public override StochasticDFNType StochasticType
        {
            get { return StochasticDFNType.CROSS_JOINTED; }
        }

        /// <summary>
        /// Bedding shares the base model's DFNPropertyID, so the base property and the bedding set
        /// are the same value.
        /// </summary>
        public string BeddingPropertyID
        {
            get { return DFNPropertyID; }
            private set { DFNPropertyID = value; }
        }

        public string CrossJoint1PropertyID { get; private set; }
        public string CrossJoint2PropertyID { get; private set; }
        public DistributionModels Bedding_DM { get; private set; }
        public DistributionModels CrossJoint1_DM { get; private set; }
        public DistributionModels CrossJoint2_DM { get; private set; }


        // Colors to each part of the cross jointed system
        public void SetBeddingProperty(
            string propID, Color color)
        {
            BeddingPropertyID = propID;
            _PropertyColor = color; // same variable as _BeddingColor
            return;
        }
        /// <summary>
        /// Like the bedding setter, this changes only stored values; existing meshes keep their
        /// colour until UpdateProperties or a rebuild.
        /// </summary>
        public void SetCrossJ1Property(
            string propID, Color color)
        {
            CrossJoint1PropertyID = propID;
            _CrossJ1Color = color;
            return;
        }
        public void SetCrossJ2Property(
            string propID, Color color)
        {
            CrossJoint2PropertyID = propID;
            _CrossJ2Color = color;
            return;
        }

        /// <summary>
        /// Colours _Geometry by position: index i gets colors[i % 3], matching the Bedding, CJ1,
        /// CJ2 order in which ConstructAggregateGeometry appends meshes.
        /// </summary>
        public override void UpdateProperties()
        {
            var colors = new List<Color>() 
                { _BeddingColor, _CrossJ1Color, _CrossJ2Color };
            // apply colors to each part of the cross jointed system
            for (int i = 0; i < _Geometry.Count; i++)
            {
                var ci = i % colors.Count;
                _Geometry[i].Color = colors[ci];
            }
            return;
        }

        /// <summary>
        /// Encodes which sets share a property: each digit belongs to bedding, CJ1, CJ2 in turn and
        /// gives the number of the first set with the same ID. For example, bedding "A", CJ1 "B",
        /// CJ2 "A" yields 121.
        /// </summary>
        public int GetAppliedPropertyCombination()
        {
            if (BeddingPropertyID == CrossJoint1PropertyID &&
                CrossJoint1PropertyID == CrossJoint2PropertyID)
                return 111;
            if (BeddingPropertyID == CrossJoint1PropertyID &&
                CrossJoint1PropertyID != CrossJoint2PropertyID)
                return 112;
            if (BeddingPropertyID != CrossJoint1PropertyID &&
                CrossJoint1PropertyID == CrossJoint2PropertyID)
                return 122;
            if (BeddingPropertyID != CrossJoint1PropertyID &&
                CrossJoint1PropertyID != CrossJoint2PropertyID &&
                BeddingPropertyID != CrossJoint2PropertyID)
                return 123;
            if (BeddingPropertyID == CrossJoint2PropertyID &&
                CrossJoint1PropertyID != CrossJoint2PropertyID)
                return 121;

            return -1;
        }

        /// <summary>
        /// Rebuilds meshes from the stored samples, so the joint layout keeps its spacings and
        /// lengths when only the box or clipping changes.
        /// </summary>
        public override void UpdateGeometry()
        {
            _Geometry.Clear();
            BoxMin = null;
            BoxMax = null;

            SetExtents();
            GenerateGeometry();

            return;
        }

        /// <summary>
        /// Unlike UpdateGeometry, this draws new spacing and length samples before building, giving
        /// a new random network.
        /// </summary>
        public override void RefreshGeometry()
        {
            _Geometry.Clear();
            BoxMin = null;
            BoxMax = null;

            SetExtents();
            ResampleSpacing();
            GenerateGeometry();

            return;
        }


        /// <summary>
        /// Re-clips the existing cross-joint meshes against the current outer box without
        /// resampling or rebuilding them.
        /// </summary>
        public override void TruncateGeometry()
        {
            SetExtents();

            if (_CrossJoints == null || !_CrossJoints.Any())
                return;

            var truncatedMesh = new List<Mesh>();

            // The part lists are emptied because SetCrossJointParts below refills them from the
            // surviving meshes.
            _BeddingPart.Clear();
            _CJ1Part.Clear();
            _CJ2Part.Clear();

            foreach (var m in _CrossJoints)
            {
                if (m == null)
                    continue;

                var m_vertices = m?.Vertices?.ToList();
                var (inside, outside) = ArePointsInsideOutside(
                    _OuterBoxMin, _OuterBoxMax, m_vertices);

                // Meshes entirely outside the box are dropped.
                if (outside)
                    continue;

                else if (!inside && _ParentModel.ClipDFNsToBoundingBox)
                {
                    if (VolumeClipsMesh(_OuterBox, m, out var m_clipped))
                    {
                        truncatedMesh.Add(SetCrossJointParts(
                            m_clipped, _BeddingNormal, _CrossJ1Normal, _CrossJ2Normal));
                    }
                    continue;
                }
                truncatedMesh.Add(SetCrossJointParts(
                    m, _BeddingNormal, _CrossJ1Normal, _CrossJ2Normal));
            }

            // From here on the list holds only the re-classified surviving meshes.
            _CrossJoints = truncatedMesh;

            // With no survivor the display is emptied too, so it matches the emptied parts.
            _Geometry.Clear();
            if (_CrossJoints.Any())
            {
                ConstructAggregateGeometry();
                UpdateBoxCorners();
                if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
                    _ParentModel.UpdateBoxCorners();
            }
            // The joint count is the number of part meshes, not of input meshes: one mesh can
            // add up to three parts.
            _NumberOfJoints = _BeddingPart.Count() +
                _CJ1Part.Count() + _CJ2Part.Count();

            return;
        }

        /// <summary>
        /// The range runs one box diagonal below the box minimum Z to one diagonal beyond it, so
        /// the bedding stack still covers the box when rotated. For example, minimum Z 0 and
        /// diagonal 10 give from_pt -10 and end_pt 10, a span of 20.
        /// </summary>
        public void ResampleSpacing()
        {
            var size = _OuterBoxSize;
            var from_pt = _OuterBoxMin.Z - size.Diagonal;
            var end_pt = from_pt + 
                (2 * size.Diagonal);
            var spacs = GetDiscretizationAlongLength(
                Bedding_DM, end_pt - from_pt);
            // Running total of accepted spacings; the loop stops after the first step that passes
            // the span, so the last plane lies at or beyond end_pt.
            var len = 0.0;
            var spacs_list = new List<double>(spacs.Count + 2);
            spacs_list.Add(from_pt);
            foreach (var d in spacs)
            { 
                var pt = spacs_list.Last() + d;
                len += d;
                spacs_list.Add(pt);
                if (len > end_pt - from_pt)
                    break;
            }
            _Spacing_Samples.Clear();
            _Spacing_Samples = spacs_list;
            // Support regions depend on the new spacings and the length samples depend on the
            // regions, so the chain must run in this order.
            CreateSupportRegions();
            ResampleLength2();
        }
        /// <summary>
        /// For each support region, samples the row steps along the plane's local Y over the
        /// region's extent widened on both sides by the CJ2 mean. For example, ptA.Y 0, ptB.Y 10
        /// and mean 2 give a length of 14 to cover, from -2 to 12.
        /// </summary>
        public void ResampleLength2()
        {
            var lengths = new List<IList<double>>(_Support_Regions.Count);

            foreach (var l in _Support_Regions)
            {
                var pln = l.Plane.Clone() as Plane;

                // get size on plane
                Utility.GetSizeOnPlane(l.BoxMin, l.BoxMax, pln,
                    out var ptA, out var ptB);

                // extend A and B points
                var larg = CrossJoint2_DM.Distribution.Mean;
                var fromPt = ptA.Y - larg;
                var endPt = ptB.Y + larg;

                // resample distribution
                var fractured_l = GetDiscretizationAlongLength(
                    CrossJoint2_DM, endPt - fromPt);

                lengths.Add(fractured_l);
            }

            _Length2_Samples.Clear();
            _Length2_Samples = lengths;
            // Length1 samples are sized from the Length2 samples just stored, so this call has to
            // follow them.
            ResampleLength1();
        }
        /// <summary>
        /// Uses the same widening along local X with the CJ1 mean; one step list is drawn per row
        /// of the region so that _Length1_Samples[i][j] pairs with _Length2_Samples[i][j].
        /// </summary>
        public void ResampleLength1()
        {
            var lengths = new List<IList<IList<double>>>(_Support_Regions.Count);

            for (int i = 0; i < _Support_Regions.Count(); i++)
            {
                var l = _Support_Regions[i];
                var pln = l.Plane.Clone() as Plane;

                // get size on plane
                Utility.GetSizeOnPlane(l.BoxMin, l.BoxMax, pln,
                    out var ptA, out var ptB);

                // extend A and B points
                var larg = CrossJoint1_DM.Distribution.Mean;
                var fromPt = ptA.X - larg;
                var endPt = ptB.X + larg;

                // resample distribution
                var fractured_ls = new List<IList<double>>(_Length2_Samples[i].Count());
                foreach (var len in _Length2_Samples[i])
                {
                    var fractured_l = GetDiscretizationAlongLength(
                        CrossJoint1_DM, endPt - fromPt);
                    fractured_ls.Add(fractured_l);
                }

                lengths.Add(fractured_ls);
            }

            _Length1_Samples.Clear();
            _Length1_Samples = lengths;
        }

        /// <summary>
        /// The name constructor generates a full default model first, and CloneData then replaces
        /// all of its state with this model's.
        /// </summary>
        public override object Clone(DFNSetModel parent_model)
        {
            var cm = new CrossJointedDFNModel(parent_model, this.Name);
            cm.CloneData(this);
            return cm;
        }

        protected override void CloneData(ToolData other)
        {
            // Any other type leaves this object unchanged, including its base data.
            if (!(other is CrossJointedDFNModel))
                return;

            // clone Geologic3DModel parameters
            base.CloneData(other);

            var s = other as CrossJointedDFNModel;

            this.BeddingPropertyID = s.BeddingPropertyID;
            this.CrossJoint1PropertyID = s.CrossJoint1PropertyID;
            this.CrossJoint2PropertyID = s.CrossJoint2PropertyID;

            // Distributions are copied before GetRegenTol is called further down, since that
            // tolerance is computed from Bedding_DM.
            this.Bedding_DM = new DistributionModels(s.Bedding_DM);
            this.CrossJoint1_DM = new DistributionModels(s.CrossJoint1_DM);
            this.CrossJoint2_DM = new DistributionModels(s.CrossJoint2_DM);

            this.Bedding_Orientation =
                new DipDipDirectionPlaneModel(s.Bedding_Orientation);
            this.CrossJoint1_Orientation =
                new DipDipDirectionPlaneModel(s.CrossJoint1_Orientation);
            this.CrossJoint2_Orientation =
                new DipDipDirectionPlaneModel(s.CrossJoint2_Orientation);

            this._Spacing_Samples.Clear();
            foreach (var dl in s._Spacing_Samples)
            {
                this._Spacing_Samples.Add(dl);
            }
            this._Length2_Samples.Clear();
            foreach (var dlist in s._Length2_Samples)
            {
                var dlist2 = new List<double>(dlist);
                this._Length2_Samples.Add(dlist2);
            }
            this._Length1_Samples.Clear();
            foreach (var dlist in s._Length1_Samples)
            {
                var dlist2 = new List<IList<double>>(dlist.Count());
                foreach (var dlist1 in dlist)
                {
                    var dlist11 = new List<double>(dlist1);
                    dlist2.Add(dlist11);
                }
                this._Length1_Samples.Add(dlist2);
            }

            this._CrossJoints = new List<Mesh>();
            foreach (var l in s._CrossJoints)
            {
                if (l != null)
                    this._CrossJoints.Add(l.Clone() as Mesh);
            }

            // The tolerance comes from this object's copied distribution and box, used to
            // regenerate the cloned regions.
            var tol = GetRegenTol();

            this._Support_Regions = new List<Region>();
            foreach (var l in s._Support_Regions)
            {
                var l2 = l.Clone() as Region;
                l2.Regen(tol);
                this._Support_Regions.Add(l2);
            }

            // Normals are rebuilt from coordinate arrays so the copy holds its own vector objects.
            this._BeddingNormal = new Vector3D(
                s._BeddingNormal.ToArray());
            this._CrossJ1Normal = new Vector3D(
                s._CrossJ1Normal.ToArray());
            this._CrossJ2Normal = new Vector3D(
                s._CrossJ2Normal.ToArray());

            this._CrossJ1Color = s._CrossJ1Color;
            this._CrossJ2Color = s._CrossJ2Color;

            this._BeddingPart.Clear();
            foreach (var m in s._BeddingPart)
            {
                this._BeddingPart.Add(m.Clone() as Mesh);
            }
            this._CJ1Part.Clear();
            foreach (var m in s._CJ1Part)
            {
                this._CJ1Part.Add(m.Clone() as Mesh);
            }
            this._CJ2Part.Clear();
            foreach (var m in s._CJ2Part)
            {
                this._CJ2Part.Add(m.Clone() as Mesh);
            }

            return;
        }

        // Serializer / Unserializer
        public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.fromXML(xData, xDoc);

            this.CrossJoint1PropertyID = xData.Item(
                "CrossJoint1PropertyID", this.CrossJoint1PropertyID);
            this.CrossJoint2PropertyID = xData.Item(
                "CrossJoint2PropertyID", this.CrossJoint2PropertyID);

            this.Bedding_DM = fromXML_DistributionModel(
                xData, xDoc, "Bedding_DM");
            this.CrossJoint1_DM = fromXML_DistributionModel(
                xData, xDoc, "CrossJoint1_DM");
            this.CrossJoint2_DM = fromXML_DistributionModel(
                xData, xDoc, "CrossJoint2_DM");

            this.Bedding_Orientation = fromXML_DDR(
                xData, xDoc, "Bedding_Orientation");
            this.CrossJoint1_Orientation = fromXML_DDR(
                xData, xDoc, "CrossJoint1_Orientation");
            this.CrossJoint2_Orientation = fromXML_DDR(
                xData, xDoc, "CrossJoint2_Orientation");

            this._Spacing_Samples = fromXML_ListDouble(
                xData, "_Spacing_Samples");
            this._Length2_Samples = fromXML_ListListDouble(
                xData, "_Length2_Samples");
            this._Length1_Samples = fromXML_ListListListDouble(
                xData, "_Length1_Samples");

            this._Support_Regions = this.fromXML_ListEntity<Region>(
                xData, xDoc, "_Support_Regions");
            this._CrossJoints = this.fromXML_ListEntity<Mesh>(
                xData, xDoc, "_CrossJoints");
            this._BeddingPart = this.fromXML_ListEntity<Mesh>(
                xData, xDoc, "_BeddingPart");
            this._CJ1Part = this.fromXML_ListEntity<Mesh>(
                xData, xDoc, "_CJ1Part");
            this._CJ2Part = this.fromXML_ListEntity<Mesh>(
                xData, xDoc, "_CJ2Part");

            this._BeddingNormal = xData.Item(
                "_BeddingNormal", this._BeddingNormal);
            this._CrossJ1Normal = xData.Item(
                "_CrossJ1Normal", this._CrossJ1Normal);
            this._CrossJ2Normal = xData.Item(
                "_CrossJ2Normal", this._CrossJ2Normal);

            // Colours are stored as separate byte channels without alpha, so FromArgb(r, g, b)
            // restores an opaque colour.
            byte r = 0, b = 0, g = 0; 
            r = xData.Item("_CrossJ1Color_R", r);
            b = xData.Item("_CrossJ1Color_B", b);
            g = xData.Item("_CrossJ1Color_G", g);
            this._CrossJ1Color = Color.FromArgb(r, g, b);

            // The channel variables still hold the CJ1 values here, so those become the defaults
            // for any missing CJ2 channel.
            r = xData.Item("_CrossJ2Color_R", r);
            b = xData.Item("_CrossJ2Color_B", b);
            g = xData.Item("_CrossJ2Color_G", g);
            this._CrossJ2Color = Color.FromArgb(r, g, b);

            return;
        }

        /// <summary>
        /// Writes every field that fromXML reads, under the same keys, so saved models reload with
        /// their samples and meshes unchanged.
        /// </summary>
        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);

            xData.Item("CrossJoint1PropertyID", CrossJoint1PropertyID);
            xData.Item("CrossJoint2PropertyID", CrossJoint2PropertyID);

            toXML_DistributionModel(xData, xDoc, Bedding_DM, "Bedding_DM");
            toXML_DistributionModel(xData, xDoc, CrossJoint1_DM, "CrossJoint1_DM");
            toXML_DistributionModel(xData, xDoc, CrossJoint2_DM, "CrossJoint2_DM");

            toXML_DDR(xData, xDoc, Bedding_Orientation, "Bedding_Orientation");
            toXML_DDR(xData, xDoc, CrossJoint1_Orientation, "CrossJoint1_Orientation");
            toXML_DDR(xData, xDoc, CrossJoint2_Orientation, "CrossJoint2_Orientation");

            toXML_ListDouble(xData, _Spacing_Samples, "_Spacing_Samples");
            toXML_ListListDouble(xData, _Length2_Samples, "_Length2_Samples");
            toXML_ListListListDouble(xData, _Length1_Samples, "_Length1_Samples");

            this.toXML_ListEntity<Region>(xData, xDoc, _Support_Regions, "_Support_Regions");
            this.toXML_ListEntity<Mesh>(xData, xDoc, _CrossJoints, "_CrossJoints");
            this.toXML_ListEntity<Mesh>(xData, xDoc, _BeddingPart, "_BeddingPart");
            this.toXML_ListEntity<Mesh>(xData, xDoc, _CJ1Part, "_CJ1Part");
            this.toXML_ListEntity<Mesh>(xData, xDoc, _CJ2Part, "_CJ2Part");

            xData.Item("_BeddingNormal", _BeddingNormal);
            xData.Item("_CrossJ1Normal", _CrossJ1Normal);
            xData.Item("_CrossJ2Normal", _CrossJ2Normal);

            xData.Item("_CrossJ1Color_R", _CrossJ1Color.R);
            xData.Item("_CrossJ1Color_B", _CrossJ1Color.B);
            xData.Item("_CrossJ1Color_G", _CrossJ1Color.G);

            xData.Item("_CrossJ2Color_R", _CrossJ2Color.R);
            xData.Item("_CrossJ2Color_B", _CrossJ2Color.B);
            xData.Item("_CrossJ2Color_G", _CrossJ2Color.G);

            return xData;
        }


        /// <summary>
        /// Returns one mesh per distinct property ID, merging the parts that share it. For example,
        /// bedding "A", CJ1 "A", CJ2 "B" gives two tuples: bedding plus CJ1 under "A", and CJ2
        /// under "B".
        /// </summary>
        public override IList<Tuple<Mesh, string,
            List<DFNPartType>>> GetTessellatedEntities()
        {
            if (!Geometry.Any())
                return new List<Tuple<Mesh, string,
                       List<DFNPartType>>>();

            // inHasBeen marks CJ1 as already merged, outHasBeen marks CJ2, so a later block does
            // not emit them twice.
            bool inHasBeen = false;
            bool outHasBeen = false;
            var ls = new List<Tuple<Mesh, string,
                       List<DFNPartType>>>();

            // the first set
            if (_BeddingPart != null && _BeddingPart.Any())
            {
                var tMesh_list = _BeddingPart.ToList();
                var c = new List<DFNPartType>() { DFNPartType.BEDDING };

                if (BeddingPropertyID == CrossJoint1PropertyID &&
                    _CJ1Part != null)
                {
                    tMesh_list.AddRange(_CJ1Part);
                    c.Add(DFNPartType.CROSSJOINT1);
                    inHasBeen = true;
                }
                if (BeddingPropertyID == CrossJoint2PropertyID &&
                    _CJ2Part != null)
                {
                    tMesh_list.AddRange(_CJ2Part);
                    c.Add(DFNPartType.CROSSJOINT2);
                    outHasBeen = true;
                }
                var tMesh = Aux.ConcatMeshes(tMesh_list);
                ls.Add(Tuple.Create(tMesh, BeddingPropertyID, c));
            }
            // the second set
            if (_CJ1Part != null && _CJ1Part.Any() && !inHasBeen)
            {
                var tMesh_list = _CJ1Part.ToList();
                var c = new List<DFNPartType>() { DFNPartType.CROSSJOINT1 };
                if (CrossJoint2PropertyID == CrossJoint1PropertyID &&
                    _CJ2Part != null)
                {
                    tMesh_list.AddRange(_CJ2Part);
                    c.Add(DFNPartType.CROSSJOINT2);
                    outHasBeen = true;
                }
                var tMesh = Aux.ConcatMeshes(tMesh_list);
                ls.Add(Tuple.Create(tMesh, CrossJoint1PropertyID, c));
            }
            // the last set
            if (_CJ2Part != null && _CJ2Part.Any() && !outHasBeen)
            {
                var tMesh = Aux.ConcatMeshes(_CJ2Part);
                var c = new List<DFNPartType>() { DFNPartType.CROSSJOINT2 };
                ls.Add(Tuple.Create(tMesh, CrossJoint2PropertyID, c));
            }
            return ls;
        }

        #region implementation

        //------------------------------- IMPLEMENTATION --------

        private const string _dfn_3d_type = "CrossJointedModel";

        /// <summary>
        /// Alias for the base colour, the same value SetBeddingProperty writes.
        /// </summary>
        private Color _BeddingColor { get { return _PropertyColor; } }

        /// <summary>
        /// Defaults are derived from the parent box: joint lengths of one fifth of its X and Y and
        /// a bedding spacing of Z/7 rounded, at least 1. For example, a 100 x 50 x 35 box gives CJ1
        /// mean 20 (sd 6), CJ2 mean 10 (sd 3) and spacing mean 5 (sd 1.5).
        /// </summary>
        private void Initialize()
        {
            CrossJoint1PropertyID = DFNPropertyID;
            CrossJoint2PropertyID = DFNPropertyID;
            var pointA = _ParentModel.BoxMin;
            var pointB = _ParentModel.BoxMax;
            var size = new Size3D(pointA, pointB);

            // Default values setting
            double joint_long_1 = size.X / 5;
            double joint_long_2 = size.Y / 5;
            double cj_large = Math.Max(Math.Round(size.Z / 7), 1);

            // orientation of crossjoint systems
            Bedding_Orientation.Dip = 0;
            Bedding_Orientation.DipDirection = 0;
            CrossJoint1_Orientation.Dip = -55.0;
            CrossJoint1_Orientation.DipDirection = 135.0;
            CrossJoint2_Orientation.Dip = 55.0;
            CrossJoint2_Orientation.DipDirection = 135.0;

            // The outer box extents must be set before ResampleSpacing, which reads them.
            SetExtents();

            // normal distributions for lengths and spacing
            var sd = 0.3 * joint_long_1;
            var ul = 3 * sd;
            var ll = 3 * sd;
            CrossJoint1_DM = new DistributionModels(
                UnivariateDistributionType.NORMAL,
                new UnivariateParameters(joint_long_1, sd, ul, ll));
            sd = 0.3 * joint_long_2;
            ul = 3 * sd;
            ll = 3 * sd;
            CrossJoint2_DM = new DistributionModels(
                UnivariateDistributionType.NORMAL,
                new UnivariateParameters(joint_long_2, sd, ul, ll));
            sd = 0.3 * cj_large;
            ul = 3 * sd;
            ll = 3 * sd;
            Bedding_DM = new DistributionModels(
                UnivariateDistributionType.NORMAL,
                new UnivariateParameters(cj_large, sd, ul, ll));
            // This runs last because it reads all three distributions and the orientation set
            // above.
            ResampleSpacing(); // SupportRegions() included
            return;
        }

        /// <summary>
        /// CreateCrossJointsCondense fills the part lists as a side effect, and
        /// ConstructAggregateGeometry reads them, so the two calls must stay in this order.
        /// </summary>
        private void GenerateGeometry()
        {
            _CrossJoints = CreateCrossJointsCondense();

            if (_CrossJoints.Any())
            {
                ConstructAggregateGeometry();
                UpdateBoxCorners();
                if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
                    _ParentModel.UpdateBoxCorners();
                _NumberOfJoints = _BeddingPart.Count() +
                    _CJ1Part.Count() + _CJ2Part.Count();
            }

            return;
        }

        /// <summary>
        /// Concatenates each part list into one mesh on this model's layer, always appending in the
        /// order Bedding, CJ1, CJ2 that UpdateProperties relies on.
        /// </summary>
        private void ConstructAggregateGeometry()
        {
            if (!_CrossJoints.Any())
                return;
            var enums_list = new List<Tuple<string, IList<Mesh>, Color>>();
            enums_list.Add(Tuple.Create("Bedding", _BeddingPart, _BeddingColor));
            enums_list.Add(Tuple.Create("CJ1", _CJ1Part, _CrossJ1Color));
            enums_list.Add(Tuple.Create("CJ2", _CJ2Part, _CrossJ2Color));

            foreach (var prop in enums_list)
            {
                var mesh_list = prop.Item2;
                Color color = prop.Item3;

                if (mesh_list == null)
                    continue;

                var m = Aux.ConcatMeshes(mesh_list);
                m.LayerName = this.Name;
                // The three parts share one layer, so each shows its own colour.
                m.ColorMethod = colorMethodType.byEntity;
                m.Color = color;
                _Geometry.Add(m);
            }
            return;
        }

        /// <summary>
        /// Builds one planar region per sampled bedding position by cutting the outer box with a
        /// plane rotated by the bedding orientation, then widens each into a convex slab outline.
        /// </summary>
        private void CreateSupportRegions()
        {
            var plane = Plane.XY;
            // The base plane passes through the box minimum corner and is rotated about that
            // corner, so the sample offsets below are measured from minimum Z along the rotated
            // normal.
            plane.Translate(_OuterBoxMin.X, _OuterBoxMin.Y, _OuterBoxMin.Z);
            var trans = GetOrientationTransformation(
                Bedding_Orientation, plane.Origin);
            plane.TransformBy(trans);

            var box = GetOuterBoxAsBrep();

            var tol = GetRegenTol();

            var regions = new List<Region>(_Spacing_Samples.Count);
            for (int i = 0; i < _Spacing_Samples.Count(); i++)
            {
                var z = _Spacing_Samples[i];
                var sec_plane = Aux.TranslatePlane(plane, z - _OuterBoxMin.Z);
                try
                {
                    var secs = box.Section(sec_plane, tol);
                    // An empty section means the plane misses the box. Planes before the box are
                    // skipped; the first plane past it gets one copy of the last region, shifted
                    // by the distance between the two planes, and the loop stops so the stack
                    // closes just beyond the box.
                    if (secs == null || !secs.Any())
                    {
                        if (regions.Any())
                        {
                            var p = regions.Last().Plane;
                            var orig = sec_plane.Origin;
                            var dist = p.DistanceTo(orig);
                            var axis = new Vector3D(
                                sec_plane.Equation.X, sec_plane.Equation.Y, sec_plane.Equation.Z);
                            axis.Normalize();
                            axis *= (dist);

                            var r_exten = regions.Last().Clone() as Region;
                            r_exten.Translate(axis);
                            r_exten.Regen(tol);
                            regions.Add(r_exten);
                            break;
                        }
                        continue;
                    }
                    var region = new Region(secs.ToList(), sec_plane);

                    // When the raw section curves do not form a valid region, a closed contour is
                    // extracted from them; sections yielding neither are skipped.
                    if (region == null || !region.IsValid())
                    {
                        if (Aux.TryGetClosedContour(secs, out var ic))
                        {
                            region = new Region(ic, sec_plane);
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Extend first section to parent box
                    if (!regions.Any() && 0 < i && i < _Spacing_Samples.Count)
                    {
                        var sec_planeB = Aux.TranslatePlane(plane, _Spacing_Samples[i - 1] - _OuterBoxMin.Z);
                        var regionB = new Region(secs.ToList(), sec_planeB);
                        regionB.Regen(tol);
                        regions.Add(regionB);
                    }

                    region.Regen(tol);
                    regions.Add(region);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            var supp_regions = Aux.GetOrientedPolygons(regions, tol);
            // Each region i is replaced by the convex hull of its own and the next region's
            // vertices projected onto its plane, so the slab outline covers both faces of the
            // layer; the last region is never replaced.
            for (int i = 0, io = 1; io < supp_regions.Count; i++, io++)
            {
                try
                {
                    var r_0 = supp_regions[i];
                    var r_1 = supp_regions[io];

                    var getProjectedPts = new Func<IList<Point3D>, Plane, IList<Point2D>>(
                        (vertices, pln) =>
                        {
                            var ls = new List<Point2D>();
                            foreach (var op in vertices)
                            {
                                var p = pln.Project(op);
                                ls.Add(p);
                            }
                            return ls;
                        });

                    // prepare flats
                    var vol_pl = r_0.Plane.Clone() as Plane;
                    var q_0 = new List<Point2D>();
                    q_0.AddRange(getProjectedPts(r_0.Vertices, vol_pl));
                    q_0.AddRange(getProjectedPts(r_1.Vertices, vol_pl));

                    // add bottom and top faces
                    var m = Math.Max(1, supp_regions.Count - 2);
                    if (i < 2 || m <= io)
                    {
                        var vertex2D = GetOuterBoxBottom();
                        q_0.AddRange(getProjectedPts(vertex2D, vol_pl));
                        vertex2D = GetOuterBoxTop();
                        q_0.AddRange(getProjectedPts(vertex2D, vol_pl));
                    }

                    var q_2 = UtilityEx.ConvexHull2D(q_0, true);
                    var reg_s = new Region(new LinearPath(
                        vol_pl, q_2.ToArray()), vol_pl);
                    reg_s.Regen(tol);
                    supp_regions[i] = reg_s;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            _Support_Regions = supp_regions;
            return;
        }


        /// <summary>
        /// Produces, for every layer, the bedding mesh plus a grid of joints extruded through the
        /// layer's thickness: full-width lines along local X at each row and short segments
        /// spanning each row at sampled X steps.
        /// </summary>
        private IList<Mesh> CreateCrossJointsCondense()
        {
            if (!_Support_Regions.Any())
                return new List<Mesh>();

            var orien = GetOrientationTransformation(
                Bedding_Orientation, new Point3D());

            // Reference normals start from the axes and are rotated by the bedding orientation,
            // matching how the support planes were rotated.
            _BeddingNormal = new Vector3D(0, 0, 1);
            _CrossJ1Normal = new Vector3D(1, 0, 0);
            _CrossJ2Normal = new Vector3D(0, 1, 0);

            _BeddingNormal.TransformBy(orien);
            _CrossJ1Normal.TransformBy(orien);
            _CrossJ2Normal.TransformBy(orien);


            var distances = new List<double>(_Support_Regions.Count);
            // Layer thickness is the distance from each support plane to the next plane's origin;
            // the last value is repeated so every region has a thickness.
            for (int i = 0, io = 1; io < _Support_Regions.Count(); io++, i++)
            {
                var p_o = _Support_Regions[i].Plane;
                var p_c = _Support_Regions[io].Plane.Origin;
                var dis = p_o.DistanceTo(p_c);
                distances.Add(dis);
            }
            distances.Add(distances.Last());
            var cj_meshes = new List<Mesh>();
            var tol = GetRegenTol();

            _BeddingPart.Clear();
            _CJ1Part.Clear();
            _CJ2Part.Clear();

            for (int i = 0; i < _Support_Regions.Count(); i++)
            {
                var r = _Support_Regions[i];
                if (ClipCrossJoint(r.ConvertToMesh(
                    tol, Mesh.natureType.Smooth), out var rm))
                {
                    cj_meshes.Add(rm);
                }
                else if (i > 0)
                    continue;

                var plane = _Support_Regions[i].Plane.Clone() as Plane;
                var dist = distances[i];
                // Zero-thickness layers would give degenerate extrusions, so they are skipped.
                if (dist <= 1e-12)
                    continue;

                var ax = new Vector3D(
                    plane.Equation.X, plane.Equation.Y, plane.Equation.Z);
                ax.Normalize();
                // Extrusion vector along the plane normal, with the layer's thickness as length,
                // so joints span exactly from this bedding plane to the next.
                ax *= dist;

                // size on plane
                Utility.GetSizeOnPlane(r.BoxMin, r.BoxMax, plane,
                    out var pointA, out var pointB);

                var large1 = CrossJoint1_DM.Distribution.Mean;
                var large2 = CrossJoint2_DM.Distribution.Mean;
                // The grid covers the region's extent on the plane widened by the two distribution
                // means, matching the range used when sampling the lengths.
                var fromPt1 = pointA.X - large1;
                var endPt1 = pointB.X + large1;
                var origin1 = pointA.Y - large2;

                var y = pointB.Y + large2;
                var dV = 0.0;

                var l2s = _Length2_Samples[i];

                for (int j = 0; j < l2s.Count(); j++)
                {
                    // Rows advance by the sampled steps from origin1. For example, origin1 -2 and
                    // steps [3, 4] place row lines at -2 and 1, with segments spanning -2 to 1 and
                    // 1 to 5.
                    var pv = origin1 + dV;
                    var dir = l2s[j];

                    // Cross Joint 1
                    var cj1Spars = new List<Point2D>() {
                        new Point2D(fromPt1, pv), new Point2D(endPt1, pv) };
                    var lm1 = new LinearPath(plane, cj1Spars.ToArray())
                        .ExtrudeAsMesh(ax, tol, Mesh.natureType.Smooth);

                    var dV0 = pv + (dir); // adding next step
                    var cj1SparsNext = new List<Point2D>() {
                        new Point2D(fromPt1, dV0), new Point2D(endPt1, dV0) };
                    var lm1Next = new LinearPath(plane, cj1SparsNext.ToArray())
                        .ExtrudeAsMesh(ax, tol, Mesh.natureType.Smooth);

                    if (ClipCrossJoint(lm1, out var lm1c))
                    {
                        cj_meshes.Add(lm1c);
                    }
                    // The next line is only tested here: it is clipped and classified as this
                    // line on the next row.
                    else if (ArePointsInsideOutside(_OuterBoxMin, _OuterBoxMax, lm1Next.Vertices).Item2)
                    {
                        dV += dir;
                        continue;
                    }
                    // Cross Joint 2
                    var dU = 0.0;
                    foreach (var l1 in _Length1_Samples[i][j])
                    {
                        // Columns advance by the paired Length1 steps from fromPt1; each segment
                        // runs from this row line to the next.
                        var pu = fromPt1 + dU;
                        var pt12 = new Point2D(pu, pv);
                        var pt23 = new Point2D(pu, pv + dir);
                        var vert = new List<Point2D>(2) { pt12, pt23 };
                        var lpath12 = new LinearPath(plane, vert.ToArray());
                        var lm12 = lpath12.ExtrudeAsMesh(ax, tol, Mesh.natureType.Smooth);
                        if (ClipCrossJoint(lm12, out var lcmc))
                        {
                            cj_meshes.Add(lcmc);
                        }
                        dU += l1;
                    }
                    dV += dir;
                }
            }
            return cj_meshes;
        }

        /// <summary>
        /// Returns true only when a mesh was produced; as a side effect, every accepted mesh is
        /// classified into the part lists through SetCrossJointParts.
        /// </summary>
        private bool ClipCrossJoint(Mesh f, out Mesh f_clipped)
        {
            f_clipped = null;
            // With clipping off every mesh is accepted whole, wherever it lies.
            if (!_ParentModel.ClipDFNsToBoundingBox)
            {
                f_clipped = SetCrossJointParts(
                            f, _BeddingNormal, _CrossJ1Normal, _CrossJ2Normal);
                return true;
            }
            var f_vertices = f?.Vertices?.ToList();
            var (inside, outside) = ArePointsInsideOutside(
                _OuterBoxMin, _OuterBoxMax, f_vertices);
            if (outside)
                return false;
            if (inside)
            {
                f_clipped = SetCrossJointParts(
                    f, _BeddingNormal, _CrossJ1Normal, _CrossJ2Normal);
            }
            else if (VolumeClipsMesh(_OuterBox, f,
                out var m_clipped))
            {
                f_clipped = SetCrossJointParts(
                    m_clipped, _BeddingNormal, _CrossJ1Normal, _CrossJ2Normal);
            }
            return f_clipped != null;
        }

        /// <summary>
        /// Converts the mesh to a solid, intersects it with the box solid and keeps only the first
        /// result piece as a plain mesh; true only when that mesh is valid.
        /// </summary>
        private bool VolumeClipsMesh(
            Solid refbox, Mesh m, out Mesh m_clipped)
        {
            var m_solid = m.ConvertToSolid();
            var solid_intersections = Solid.Intersection(refbox, m_solid, 0.0);
            var has_intersection = solid_intersections != null && solid_intersections.Any();
            m_clipped = null;
            if (has_intersection)
            {
                var m2 = solid_intersections.First().ConvertToMesh(false);
                m_clipped = Aux.ToPlainMesh(m2);
            }
            return has_intersection && 
                m_clipped != null && m_clipped.IsValid();
        }

        /// <summary>
        /// Sorts triangles by comparing their plane normal with the three reference normals; a
        /// match is an angle within 0.01 rad of 0 or of pi, so flipped faces count too. For
        /// example, a normal (0,0,-1) against bedding (0,0,1) gives pi and goes to bedding.
        /// </summary>
        private Mesh SetCrossJointParts(
            Mesh m, Vector3D n_bedding, Vector3D n_crossJ1, Vector3D n_crossJ2)
        {
            var bedding = new List<IndexTriangle>();
            var cjo1 = new List<IndexTriangle>();
            var cjo2 = new List<IndexTriangle>();
            var colorTriangles = new List<ColorTriangle>();
            var vertices = m.Vertices.ToList();
            foreach (var tr in m.Triangles)
            {
                var p1 = m.Vertices[tr.V1].Clone() as Point3D;
                var p2 = m.Vertices[tr.V2].Clone() as Point3D;
                var p3 = m.Vertices[tr.V3].Clone() as Point3D;
                var plane = new Plane(p1, p2, p3); // get plane 
                var normal = new Vector3D(plane.Equation.X, plane.Equation.Y, plane.Equation.Z);
                normal.Normalize();
                var a_b = Vector3D.AngleBetween(normal, n_bedding);
                var a_1 = Vector3D.AngleBetween(normal, n_crossJ1);
                var a_2 = Vector3D.AngleBetween(normal, n_crossJ2);

                double epsilon = 1e-2;
                // Bedding is tested first, then CJ1, then CJ2, so a triangle close to several
                // normals goes to the first; triangles matching none are left out of every output.
                if (a_b < epsilon ||
                    Math.Abs(a_b - Math.PI) < epsilon)
                {
                    colorTriangles.Add(new ColorTriangle(tr.V1, tr.V2, tr.V3, _BeddingColor));
                    bedding.Add(new IndexTriangle(tr.V1, tr.V2, tr.V3));
                }
                else if (a_1 < epsilon ||
                    Math.Abs(a_1 - Math.PI) < epsilon)
                {
                    colorTriangles.Add(new ColorTriangle(tr.V1, tr.V2, tr.V3, _CrossJ1Color));
                    cjo1.Add(new IndexTriangle(tr.V1, tr.V2, tr.V3));
                }
                else if (a_2 < epsilon ||
                    Math.Abs(a_2 - Math.PI) < epsilon)
                {
                    colorTriangles.Add(new ColorTriangle(tr.V1, tr.V2, tr.V3, _CrossJ2Color));
                    cjo2.Add(new IndexTriangle(tr.V1, tr.V2, tr.V3));
                }
            }
            // create agg
            var m_agg = new Mesh();
            // The aggregate keeps all original vertices and holds coloured copies of only the
            // classified triangles.
            m_agg.Vertices = vertices.ToArray();
            m_agg.Triangles = colorTriangles.ToArray();

            var bedding_ver = new List<Point3D>(vertices.Count);
            var cjo1_ver = new List<Point3D>(vertices.Count);
            var cjo2_ver = new List<Point3D>(vertices.Count);

            // Each part mesh gets its own full copy of the vertex list, so triangle indices stay
            // valid without renumbering.
            foreach (var v in m.Vertices)
            {
                bedding_ver.Add(new Point3D(v.X, v.Y, v.Z));
                cjo1_ver.Add(new Point3D(v.X, v.Y, v.Z));
                cjo2_ver.Add(new Point3D(v.X, v.Y, v.Z));
            }

            var m1 = new Mesh(bedding_ver, bedding);
            // A part is added only when it is valid, so a mesh with no triangles of a set adds
            // nothing to that set's list.
            if (m1.IsValid()) _BeddingPart.Add(m1);

            var m2 = new Mesh(cjo1_ver, cjo1);
            if (m2.IsValid()) _CJ1Part.Add(m2);

            var m3 = new Mesh(cjo2_ver, cjo2);
            if (m3.IsValid()) _CJ2Part.Add(m3);

            return m_agg;
        }

        /// <summary>
        /// Tolerance is the larger of one hundredth of the mean bedding spacing and one thousandth
        /// of the box diagonal. For example, mean 5 and diagonal 130 give 0.05 and 0.13, so 0.13 is
        /// used.
        /// </summary>
        private double GetRegenTol()
        {
            var size = _OuterBoxSize;
            var tol = Bedding_DM.Distribution.Mean / 100;
            tol = Math.Max(size.Diagonal / 1000, tol);
            return tol;
        }

        #endregion

    }

}
