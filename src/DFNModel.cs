/*
 * Base class for one discrete fracture network member of a DFNSetModel, holding its property
 * assignment, end conditions, geometry entities and the box around them. A member is created
 * against a parent set, takes that set's default property and colour, and calls back into the set
 * to delete itself. Geometry entities are not written into the XML element: toXML puts them in the
 * document's ArbitraryData under keys built from the member ID and index, and fromXML reads them
 * back by the same keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RFC;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using Tooler;
using System.Drawing;
using System.Windows.Media;
using Color = System.Drawing.Color;


namespace DFN3DModel
{
	public abstract class DFNModel : ToolData
	{
		public enum DFNPartType
		{
			[DescriptionWithFileLabelAttribute("Bedding", "BEDDING")] BEDDING,
			[DescriptionWithFileLabelAttribute("CrossJoint1", "CROSSJOINT1")] CROSSJOINT1,
			[DescriptionWithFileLabelAttribute("CrossJoint2", "CROSSJOINT2")] CROSSJOINT2
		}

		protected Color _PropertyColor;

		protected DFNSetModel _ParentModel;

		protected IList<Entity> _Geometry = new List<Entity>();

		protected int _NumberOfJoints;
        
		public abstract void UpdateProperties();

		public abstract object Clone(DFNSetModel parent_model);

		/// <summary>
		/// Each new member gets a fresh GUID as its ID and starts with the parent's default
		/// property ID and colour.
		/// </summary>
		public DFNModel(DFNSetModel parent, string name, string filelabel)
            : base(name, filelabel, Colors.Magenta)
		{
			Name = name;
			ID = Guid.NewGuid().ToString();

			DFNPropertyID = parent.DefaultPropertyID;
			_PropertyColor = parent.DefaultPropertyColor;
			_ParentModel = parent;
		}

		/// <summary>
		/// The delegated constructor first gives a new GUID and the parent's defaults, then
		/// CloneData overwrites them from d; the ID stays new unless the overload taking id is
		/// used.
		/// </summary>
		public DFNModel(DFNSetModel parent, DFNModel d)
			: this(parent, d.Name, d.FileLabel)
        {
			CloneData(d);
		}

		public DFNModel(DFNSetModel parent, DFNModel d, string id)
			: this(parent, d)
        {
			ID = id;
		}

		// Properties
		public string DFNSetID { get { return _ParentModel.ID; } }

		public string DFNPropertyID { get; protected set; }

		public EndConditionType EndCondition { get; set; } = EndConditionType.ALL_OPEN;

		public bool OpenAtSurfaceContact { get; set; } = false;

		public bool OpenAtExternalContact { get; set; } = false;

		public bool OpenAtExcavationContact { get; set; } = false;

		public bool OpenAtMaterialContact { get; set; } = false;

		/// <summary>
		/// Returns a read-only snapshot, so callers can't change the geometry and later changes
		/// don't appear in a list already handed out.
		/// </summary>
		public IReadOnlyList<Entity> Geometry { get { return _Geometry.ToList().AsReadOnly(); } }

		public int NumberOfJoints { get { return _NumberOfJoints; } }

		public Point3D BoxMin { get; protected set; }

		public Point3D BoxMax { get; protected set; }

		public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			base.fromXML(xData, xDoc);
			DFNPropertyID = xData.Item("DFNPropertyID", DFNPropertyID);

			EndCondition = xData.Item<EndConditionType>("EndCondition", EndCondition);
			OpenAtSurfaceContact = xData.Item("OpenAtSurfaceContact", OpenAtSurfaceContact);
			OpenAtExternalContact = xData.Item("OpenAtExternalContact", OpenAtExternalContact);
			OpenAtExcavationContact = xData.Item("OpenAtExcavationContact", OpenAtExcavationContact);
			OpenAtMaterialContact = xData.Item("OpenAtMaterialContact", OpenAtMaterialContact);

			// A count of zero keeps the existing geometry. A missing ArbitraryData key is skipped,
			// so the list can end up shorter than the saved count; the keys must match what toXML
			// wrote under the same ID.
			int gcount = xData.Item("Geometry", 0);
			if (gcount > 0)
			{
				_Geometry = new List<Entity>(gcount);
				for (int i = 0; i < gcount; ++i)
				{
					if (xDoc.ArbitraryData.ContainsKey("<!DFN>" + ID + "Geometry" + i.ToString()))
					{
						Entity e = xDoc.ArbitraryData["<!DFN>" + ID + "Geometry" + i.ToString()] as Entity;
						_Geometry.Add(e);
					}
				}
			}
			_NumberOfJoints = xData.Item("NumberOfJoints", NumberOfJoints);
			_PropertyColor = Color.FromArgb(xData.Item("PropertyColor_R", _PropertyColor.R),
				xData.Item("PropertyColor_G", _PropertyColor.G), xData.Item("PropertyColor_B", _PropertyColor.B));

			// x, y and z carry over, so a missing BoxMax field takes the BoxMin value; with no box
			// saved, both corners come back as the origin rather than null.
			double x = 0, y = 0, z = 0;
			x = xData.Item("BoxMin_X", x);
			y = xData.Item("BoxMin_Y", y);
			z = xData.Item("BoxMin_Z", z);
			BoxMin = new Point3D(x, y, z);

			x = xData.Item("BoxMax_X", x);
			y = xData.Item("BoxMax_Y", y);
			z = xData.Item("BoxMax_Z", z);
			BoxMax = new Point3D(x, y, z);
		}

		public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			base.toXML(xData, xDoc);
			xData.Item("DFNPropertyID", DFNPropertyID);

			xData.Item<EndConditionType>("EndCondition", EndCondition);
			xData.Item("OpenAtSurfaceContact", OpenAtSurfaceContact);
			xData.Item("OpenAtExternalContact", OpenAtExternalContact);
			xData.Item("OpenAtExcavationContact", OpenAtExcavationContact);
			xData.Item("OpenAtMaterialContact", OpenAtMaterialContact);

			xData.Item("Geometry", Geometry != null ? Geometry.Count : 0);
			if (Geometry != null)
			{
				for (int i = 0; i < Geometry.Count; ++i)
				{
					// Keys have the form "<!DFN>" + ID + "Geometry" + index, the same form fromXML
					// looks up.
					xDoc.ArbitraryData["<!DFN>" + ID + "Geometry" + i.ToString()] = Geometry[i];
				}
			}
			xData.Item("NumberOfJoints", _NumberOfJoints);
			xData.Item("PropertyColor_R", _PropertyColor.R);
			xData.Item("PropertyColor_G", _PropertyColor.G);
			xData.Item("PropertyColor_B", _PropertyColor.B);

			// A model without geometry (the placeholders) has no box to write.
			if (BoxMin != null && BoxMax != null)
			{
				xData.Item("BoxMin_X", BoxMin.X);
				xData.Item("BoxMin_Y", BoxMin.Y);
				xData.Item("BoxMin_Z", BoxMin.Z);
				xData.Item("BoxMax_X", BoxMax.X);
				xData.Item("BoxMax_Y", BoxMax.Y);
				xData.Item("BoxMax_Z", BoxMax.Z);
			}

			return xData;
        }

		public void SetDFNProperty(string propID, Color color)
		{
			DFNPropertyID = propID;
			_PropertyColor = color;
		}

		/// <summary>
		/// Goes through the parent so the set's box is recomputed once this member has left it.
		/// </summary>
		public void Remove()
		{
			_ParentModel.DeleteDFN(this);
        }

		/// <summary>
		/// Only the first geometry entity is returned, and only when it is a Mesh, paired with the
		/// property ID and an empty part-type list; otherwise the list is empty.
		/// </summary>
		public virtual IList<Tuple<Mesh, string, List<DFNModel.DFNPartType>>> GetTessellatedEntities()
		{
			List<Tuple<Mesh, string, List<DFNModel.DFNPartType>>> ret = new List<Tuple<Mesh, string, List<DFNModel.DFNPartType>>>();
			if (Geometry.Any())
			{
				if (Geometry.First() is Mesh m)
				{
					ret.Add(Tuple.Create(m, DFNPropertyID, new List<DFNModel.DFNPartType>()));
				}
			}
			return ret;
        }

		/// <summary>
		/// Does nothing unless other is a DFNModel. Entities are cloned one by one and the box
		/// corners rebuilt as new points, so the copy shares no geometry with the source.
		/// </summary>
		protected override void CloneData(ToolData other)
		{
			if (!(other is DFNModel))
				return;

			Name = other.Name;
			Colour = other.Colour;
			FileLabel = other.FileLabel;

			var dother = other as DFNModel;
			DFNPropertyID = dother.DFNPropertyID;

			EndCondition = dother.EndCondition;
			OpenAtSurfaceContact = dother.OpenAtSurfaceContact;
			OpenAtExternalContact = dother.OpenAtExternalContact;
			OpenAtExcavationContact = dother.OpenAtExcavationContact;
			OpenAtMaterialContact = dother.OpenAtMaterialContact;

			_Geometry.Clear();

			foreach (var entity in dother.Geometry)
			{
				_Geometry.Add(entity.Clone() as Entity);
			}

			BoxMin = dother.BoxMin == null ? null : new Point3D(dother.BoxMin.X, dother.BoxMin.Y, dother.BoxMin.Z);
			BoxMax = dother.BoxMin == null ? null : new Point3D(dother.BoxMax.X, dother.BoxMax.Y, dother.BoxMax.Z);

			_PropertyColor = dother._PropertyColor;
			_NumberOfJoints = dother.NumberOfJoints;
        }

		/// <summary>
		/// Entities without a box are regenerated at 0.1 first. Corners are combined component by
		/// component, so boxes (0,0,0)-(2,2,2) and (1,-1,1)-(3,1,1) give (0,-1,0)-(3,2,2); with no
		/// geometry both corners become null.
		/// </summary>
		protected void UpdateBoxCorners()
		{
			Point3D bmin = null;
			Point3D bmax = null;
			foreach (var e in Geometry)
			{
				if (e.BoxMin == null || e.BoxMax == null) e.Regen(0.1);
				bmin = bmin == null ? e.BoxMin : Aux.GetMinComponents(bmin, e.BoxMin);
				bmax = bmax == null ? e.BoxMax : Aux.GetMaxComponents(bmax, e.BoxMax);
			}
			BoxMin = bmin;
			BoxMax = bmax;
        }
	}
}
