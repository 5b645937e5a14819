/*
 * Bundles one placement of a DFN set: the set itself, its location, the install and remove stages,
 * and the material and control volumes it applies to. The two copy constructors differ: a copied
 * DFNApplicationSettings shares the source's dictionary and control-volume list, while a copied
 * ControlVolume gets its own new list of material IDs.
 */
using System.Collections.Generic;
using devDept.Geometry;
using RFC;

namespace DFN3DModel
{
	public class DFNApplicationSettings
	{
		public DFNApplicationSettings(DFNSetModel dfn, Point3D place_pt, Stage instage, Stage rmstage,
			IDictionary<string, string> mvol, IList<ControlVolume> cvol)
		{
			DFN = dfn;
            LocationSmCoords = place_pt;
			InstallStage = instage;
			RemoveStage = rmstage;
			MaterialVolumesID2Name = mvol;
			ControlVolumes = cvol;
		}

		/// <summary>
		/// Copies hold the same DFN, point, dictionary and list references as the source, so
		/// editing the control-volume list through one copy changes it for the other.
		/// </summary>
		public DFNApplicationSettings(DFNApplicationSettings d)
			: this(d.DFN, d.LocationSmCoords, d.InstallStage, d.RemoveStage, d.MaterialVolumesID2Name, d.ControlVolumes)
		{ }

        // Properties
		public DFNSetModel DFN { get; private set; }

		public Point3D LocationSmCoords { get; private set; }

		public Stage InstallStage { get; private set; }

		public Stage RemoveStage { get; private set; }

		public IDictionary<string, string> MaterialVolumesID2Name { get; private set; } = new Dictionary<string, string>();    // maps MaterialVolume.ID -> names

		public IList<ControlVolume> ControlVolumes { get; private set; } = new List<ControlVolume>();


		public void Update(DFNSetModel dfn, Point3D pt, Stage instage, Stage rmstage)
		{
			DFN = dfn;
            LocationSmCoords = pt;
			InstallStage = instage;
			RemoveStage = rmstage;
		}

		/// <summary>
		/// Stores a clone, so later changes to the caller's point don't move this placement;
		/// Update, by contrast, keeps the passed point itself.
		/// </summary>
		public void UpdateLocation(Point3D pt)
		{
			LocationSmCoords = pt.Clone() as Point3D;
		}
	}

	public class ControlVolume
	{
		public ControlVolume(string cID, IList<string> mIDs)
		{
			ControlVolumeNodeID = cID;
			MaterialNodeIDs = mIDs;
		}

		public ControlVolume(ControlVolume c)
            : this(c.ControlVolumeNodeID, new List<string>(c.MaterialNodeIDs))
        { }

        // Properties
		public string ControlVolumeNodeID { get; private set; } = "";		// the node ID of the control volume

		public IList<string> MaterialNodeIDs { get; private set; } = new List<string>();	// the node IDs of the applied material volumes
	}
}
