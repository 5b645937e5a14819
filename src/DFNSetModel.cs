/*
 * Holds a set of DFN members inside one bounding box and keeps the box and the members' geometry
 * in step. The box either follows the members, when UpdateBoxCorners takes their union, or is set
 * from outside through SetBoundingBox, after which stochastic members are regenerated or truncated
 * to fit. toXML writes each member with its FileLabel as value type, and fromXML reads the box
 * first and then rebuilds members from those labels. Cloning creates new member objects whose
 * parent is this set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tooler;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using RFC;
using System.Drawing;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace DFN3DModel
{
	public class DFNSetModel : ToolData
	{
		/// <summary>
		/// Starts true; SetBoundingBox changes it only when the new box extends past the old one,
		/// and DoClipToBoundingBox sets it back to true.
		/// </summary>
		public bool ClipDFNsToBoundingBox { get; private set; } = true;

		private List<DFNModel> _DFNItems = new List<DFNModel>();

		public DFNSetModel(string name, string defaultPropertyID, Color defaultColor, Point3D bmin, Point3D bmax)
			: base(name, "DFNSetModel", Colors.DeepPink)
		{
			SetDefaultDFNProperty(defaultPropertyID, defaultColor);
			// A null corner falls back to (0,0,0) or (10,10,10), the same box that Clear restores.
			BoxMin = bmin == null ? new Point3D(0,0,0) : bmin.Clone() as Point3D;
			BoxMax = bmax == null ? new Point3D(10,10,10) : bmax.Clone() as Point3D;
        }

		/// <summary>
		/// With cloneIDs false, the set and its members keep the IDs they got on construction; with
		/// true, the set's ID and each recognised member's ID are copied from d.
		/// </summary>
		public DFNSetModel(DFNSetModel d, bool cloneIDs)
			: this(d.Name, d.DefaultPropertyID, d.DefaultPropertyColor, d.BoxMin, d.BoxMax)
        {
			if (!cloneIDs)
			{
				CloneData(d);
			}
			else
			{
				CloneData(d, true);
				CloneID(d);
			}
        }

		// Properties
		public string DefaultPropertyID { get; private set; }

		public Color DefaultPropertyColor { get; private set; }

		public IReadOnlyList<DFNModel> DFNItems { get { return _DFNItems.AsReadOnly(); } }

		public Point3D BoxMin { get; private set; }

		public Point3D BoxMax { get; private set; }

		public static string BoundingBoxBlockName { get { return "DFNSetBoundingBox"; } }

		public void SetDefaultDFNProperty(string propID, Color color)
		{
			DefaultPropertyID = propID;
			DefaultPropertyColor = color;
		}

		/// <summary>
		/// Only an ImportDFNModel widens the box here; other members are added without recomputing
		/// it.
		/// </summary>
		public void AddDFN(DFNModel dfn)
		{
			_DFNItems.Add(dfn);
			if (dfn is ImportDFNModel)
				UpdateBoxCorners();
        }

		public void DeleteDFN(DFNModel dfn)
		{
			_DFNItems.Remove(dfn);
			UpdateBoxCorners();
        }

		/// <summary>
		/// The new member takes the old one's position in the list; if old_dfn isn't in the list,
		/// new_dfn is appended.
		/// </summary>
		public void ReplaceDFN(DFNModel old_dfn, DFNModel new_dfn)
		{
			int index = _DFNItems.IndexOf(old_dfn);
			if (index < 0)
				_DFNItems.Add(new_dfn);
			else
			{
				_DFNItems.RemoveAt(index);
				_DFNItems.Insert(index, new_dfn);
			}
			UpdateBoxCorners();
        }

		public void Clear()
        {
			_DFNItems.Clear();
			BoxMin = new Point3D(0, 0, 0);
			BoxMax = new Point3D(10, 10, 10);
        }

		/// <summary>
		/// Members with a null corner are skipped, and if no member has a box the current box is
		/// kept. The union is taken component by component, e.g. (0,0,0)-(5,5,5) and
		/// (2,-1,0)-(8,4,3) give (0,-1,0)-(8,5,5).
		/// </summary>
		public void UpdateBoxCorners()
		{
			Point3D bmin = null;
			Point3D bmax = null;
			foreach (var d in DFNItems)
			{
                if (d.BoxMin != null && d.BoxMax != null)
                {
					bmin = bmin == null ? d.BoxMin : Aux.GetMinComponents(bmin, d.BoxMin);
					bmax = bmax == null ? d.BoxMax : Aux.GetMaxComponents(bmax, d.BoxMax);
				}
			}
			if (bmin != null && bmax != null)
            {
				BoxMin = bmin;
				BoxMax = bmax;
			}
		}

		/// <summary>
		/// ~ Ensures that certain geometry is found between BoxMin & BoxMax ~
		/// </summary>
		public void UpdateExtentDependentGeometry(bool is_extrapolate)
        {
			// Only IStochasticDFNModel members are touched. On extrapolation, a member whose
			// extents don't span the box is regenerated; otherwise, including when the box only
			// shrank, a member that can be truncated is truncated.
			foreach (var dfn in DFNItems)
			{
                if (dfn is IStochasticDFNModel sdfn)
                {
                    if (is_extrapolate && !sdfn.DoExtentsSpan(BoxMin, BoxMax))
                    {
                        sdfn.RefreshGeometry();
                    }
                    else if (sdfn.CanTruncate(BoxMin, BoxMax))
                    {
                        sdfn.TruncateGeometry();
                    }
                }
			}
        }

		public void SetBoundingBox(Point3D bmin, Point3D bmax, bool clip_to_box)
        {
			// True when any coordinate of the new box lies outside the old one, e.g. old
			// (0,0,0)-(10,10,10) with new min (-1,0,0); a box that only shrinks gives false and
			// leaves the clip flag as it was.
			bool is_extrapolate = bmin.X < BoxMin.X || bmin.Y < BoxMin.Y || bmin.Z < BoxMin.Z || 
				bmax.X > BoxMax.X || bmax.Y > BoxMax.Y || bmax.Z > BoxMax.Z;

			BoxMin = bmin;
			BoxMax = bmax;
			ClipDFNsToBoundingBox = is_extrapolate ? clip_to_box : ClipDFNsToBoundingBox;

			UpdateExtentDependentGeometry(is_extrapolate);
        }

		public IList<LinearPath> GetBoundingBoxEdges()
        {
			List<LinearPath> ret = new List<LinearPath>();
			Point3D pt1, pt2, pt3, pt4, pt5, pt6, pt7, pt8;
			pt1 = new Point3D(BoxMin.X, BoxMin.Y, BoxMin.Z);
			pt2 = new Point3D(BoxMax.X, BoxMin.Y, BoxMin.Z);
			pt3 = new Point3D(BoxMax.X, BoxMax.Y, BoxMin.Z);
			pt4 = new Point3D(BoxMin.X, BoxMax.Y, BoxMin.Z);
			pt5 = new Point3D(BoxMin.X, BoxMin.Y, BoxMax.Z);
			pt6 = new Point3D(BoxMax.X, BoxMin.Y, BoxMax.Z);
			pt7 = new Point3D(BoxMax.X, BoxMax.Y, BoxMax.Z);
			pt8 = new Point3D(BoxMin.X, BoxMax.Y, BoxMax.Z);
			LinearPath bottom = new LinearPath(new Point3D[] { pt1, pt2, pt3, pt4, pt1 });
			LinearPath top = new LinearPath(new Point3D[] { pt5, pt6, pt7, pt8, pt5 });
			LinearPath same = new LinearPath(new Point3D[] { pt1, pt5 });
			LinearPath nsame = new LinearPath(new Point3D[] { pt2, pt6 });
			LinearPath psame = new LinearPath(new Point3D[] { pt3, pt7 });
			LinearPath opsame = new LinearPath(new Point3D[] { pt4, pt8 });
			List<LinearPath> extra = new List<LinearPath> { bottom, top, same, nsame, psame, opsame };
			ret.AddRange(extra);
			return ret;
        }

		/// <summary>
		/// ~ Only used for exporting ~
		/// </summary>
		public IList<Tuple<Mesh, string, List<DFNModel.DFNPartType>>> GetTessellatedEntities(Point3D bmin, Point3D bmax)
        {
			// A requested box reaching past the current one enlarges it without turning clipping
			// on, so stochastic members that don't span it are regenerated before they are
			// tessellated.
			if (bmin.X < BoxMin.X || bmin.Y < BoxMin.Y || bmin.Z < BoxMin.Z ||
				bmax.X > BoxMax.X || bmax.Y > BoxMax.Y || bmax.Z > BoxMax.Z)
            {
				SetBoundingBox(bmin, bmax, false);
			}
			List<Tuple<Mesh, string, List<DFNModel.DFNPartType>>> ret = new List<Tuple<Mesh, string, List<DFNModel.DFNPartType>>>(DFNItems.Count);
			foreach (var dfn in DFNItems)
			{
				var tentities = dfn.GetTessellatedEntities();
				if (tentities != null)
					ret.AddRange(tentities);
			}
			return ret;
        }

		public void DoClipToBoundingBox()
        {
			// When clipping is already on there is nothing to do; otherwise the flag is set and
			// each StochasticDFNModel member is truncated to the current box.
			if (ClipDFNsToBoundingBox)
				return;
			ClipDFNsToBoundingBox = true;
			foreach (var dfn in DFNItems)
			{
				if (dfn is StochasticDFNModel sdfn)
					sdfn.TruncateGeometry();
			}
        }

		public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			base.fromXML(xData, xDoc);

			// The box is read before the members, so each stochastic member takes the saved box
			// as its outer box.
			double x = 0, y = 0, z = 0;
			x = xData.Item("BoxMin_X", x);
			y = xData.Item("BoxMin_Y", y);
			z = xData.Item("BoxMin_Z", z);
			BoxMin = new Point3D(x, y, z);

			x = xData.Item("BoxMax_X", x);
			y = xData.Item("BoxMax_Y", y);
			z = xData.Item("BoxMax_Z", z);
			BoxMax = new Point3D(x, y, z);
			ClipDFNsToBoundingBox = xData.Item("ClipDFNsToBoundingBox", ClipDFNsToBoundingBox);

			xData.Item("_DFNItemsCount", 0);
			_DFNItems.Clear();

			var dfndata = xData.ObjectElement("DFNModelTypeList");
			if (dfndata != null)
			{
				// Each child's ValueType picks the member class, and unknown labels are skipped.
				// Members start with an empty name and take their data from their own fromXML.
				foreach (var tData in dfndata.ObjectElements())
				{
					DFNModel toolM = null;

					switch (tData.ValueType)
					{
						case "BaecherModel":
							toolM = new BaecherDFNModel(this, "");
							break;

						case "CrossJointedModel":
							toolM = new CrossJointedDFNModel(this, "");
							break;

						case "ParallelModel":
							toolM = new ParallelDFNModel(this, "");
							break;

						case "VenezianoModel":
							toolM = new VenezianoDFNModel(this, "");
							break;

						case "VoronoiModel":
							toolM = new VoronoiDFNModel(this, "");
							break;

						case "ImportedModel":
							toolM = new ImportDFNModel(this, "");
							break;
					}

					if (toolM != null)
					{
						toolM.fromXML(tData, xDoc);
						_DFNItems.Add(toolM);
					}
				}
			}

			DefaultPropertyID = xData.Item("DefaultPropertyID", DefaultPropertyID);

			// Missing colour fields default to 0 for that channel.
			byte r = 0, g = 0, b = 0;
			r = xData.Item("DefaultPropertyColor_R", r);
			b = xData.Item("DefaultPropertyColor_B", b);
			g = xData.Item("DefaultPropertyColor_G", g);
			DefaultPropertyColor = System.Drawing.Color.FromArgb(r, g, b);
		}

		public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			base.toXML(xData, xDoc);
			xData.Item("_DFNItemsCount", _DFNItems.Count);
			XObjectElement dfndata = new XObjectElement("DFNModelTypeList", typeof(List<DFNModel>));
			foreach (var dfn in _DFNItems)
			{
				Type currentType = dfn.GetType();
				XObjectElement xDFN = new XObjectElement("DFNItem", currentType);

				// The value type written here is what fromXML's switch matches on; an empty
				// FileLabel falls back to the runtime type name.
				if (dfn.FileLabel == "")
				{
					xDFN.ValueType = dfn.GetType().ToString();
				}
				else
				{
					xDFN.ValueType = dfn.FileLabel;
				}
				dfndata.Add(dfn.toXML(xDFN, xDoc));
			}
			xData.Add(dfndata);

			xData.Item("DefaultPropertyID", DefaultPropertyID);
			xData.Item("DefaultPropertyColor_R", DefaultPropertyColor.R);
			xData.Item("DefaultPropertyColor_B", DefaultPropertyColor.B);
			xData.Item("DefaultPropertyColor_G", DefaultPropertyColor.G);

			xData.Item("BoxMin_X", BoxMin.X);
			xData.Item("BoxMin_Y", BoxMin.Y);
			xData.Item("BoxMin_Z", BoxMin.Z);
			xData.Item("BoxMax_X", BoxMax.X);
			xData.Item("BoxMax_Y", BoxMax.Y);
			xData.Item("BoxMax_Z", BoxMax.Z);
			xData.Item("ClipDFNsToBoundingBox", ClipDFNsToBoundingBox);
			return xData;
		}

		protected override void CloneData(ToolData other)
		{
			CloneData(other, false);
		}

		/// <summary>
		/// Does nothing unless other is a DFNSetModel. Each member is rebuilt with this set as its
		/// parent, the class chosen by ImportDFNModel or by StochasticType; members of any other
		/// kind are not copied.
		/// </summary>
		protected void CloneData(ToolData other, bool cloneIDs)
		{
			if (!(other is DFNSetModel))
				return;

			Name = other.Name;
			Colour = other.Colour;
			FileLabel = other.FileLabel;

			var dother = other as DFNSetModel;
			DefaultPropertyID = dother.DefaultPropertyID;
			DefaultPropertyColor = dother.DefaultPropertyColor;
			ClipDFNsToBoundingBox = dother.ClipDFNsToBoundingBox;

			_DFNItems = new List<DFNModel>(dother.DFNItems.Count);
			foreach (var dfn in dother.DFNItems)
			{
				// The flag is cleared when nothing was added, so CloneID below is not applied to
				// the previously added member or called on an empty list.
				bool to_clone_id = true;
				if (dfn is ImportDFNModel)
				{
					_DFNItems.Add(new ImportDFNModel(this, dfn as ImportDFNModel));
				}
				else if (dfn is IStochasticDFNModel sdfn)
				{
					switch (sdfn.StochasticType)
					{
						case StochasticDFNType.PARALLEL:
							_DFNItems.Add(new ParallelDFNModel(this, sdfn as ParallelDFNModel));
							break;

						case StochasticDFNType.CROSS_JOINTED:
							_DFNItems.Add(new CrossJointedDFNModel(this, sdfn as CrossJointedDFNModel));
							break;

						case StochasticDFNType.BAECHER:
							_DFNItems.Add(new BaecherDFNModel(this, sdfn as BaecherDFNModel));
							break;

						case StochasticDFNType.VENEZIANO:
							_DFNItems.Add(new VenezianoDFNModel(this, sdfn as VenezianoDFNModel));
							break;

						case StochasticDFNType.VORONOI:
							_DFNItems.Add(new VoronoiDFNModel(this, sdfn as VoronoiDFNModel));
							break;

						default:
							to_clone_id = false;
							break;
					}
				}
				else
                {
					to_clone_id = false;
                }

				// This doesn't strictly make sense, but all of the cloning from this DFNSetModel is 
				//  assumed to contain the same underlying data - so only a new parent is given -
				//  NOT a new ID. When cloning entire projects, the IDs are handled separately.
				if (cloneIDs && to_clone_id)
					_DFNItems.Last().CloneID(dfn);
			}

			// Corners are cloned so that the two sets don't share points.
			BoxMin = dother.BoxMin.Clone() as Point3D;
			BoxMax = dother.BoxMax.Clone() as Point3D;
		}
	}
}
