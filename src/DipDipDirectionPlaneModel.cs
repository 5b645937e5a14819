/*
 * Holds a plane orientation as dip direction, dip and an in-plane angle, all in degrees. It turns
 * them into a unit normal and a rotation about that normal, and reads and writes the three values
 * as XML items.
 */
using System;
using RFC;
using devDept.Geometry;

namespace DFN3DModel
{
	public class DipDipDirectionPlaneModel
	{
		public DipDipDirectionPlaneModel() { }

		public DipDipDirectionPlaneModel(DipDipDirectionPlaneModel ddr)
        {
			DipDirection = ddr.DipDirection;
			Dip = ddr.Dip;
			Angle = ddr.Angle;
        }

		public double DipDirection { get; set; } = 0.0;

		public double Dip { get; set; } = 0.0;

		public double Angle { get; set; } = 0.0;


		public Vector3D DipDipDirToNormal()
		{
			// The dip is shifted by 90 degrees before conversion, so a dip of 30 passes -60
			// degrees, in radians, as the second angle.
			double dipRad = Utility.DegToRad(Dip - 90);
			Vector3D ddrv = LinearDirection.toVector(Utility.DegToRad(DipDirection), dipRad);
			ddrv.Normalize();
			return ddrv;
		}

		public Transformation RotateAboutNormal(Vector3D normal_vector, Point3D centre)
        {
			Transformation tran = new Transformation();
			// Angle is converted from degrees, e.g. 90 becomes π/2, and the rotation turns about
			// normal_vector through centre.
			double ang = Utility.DegToRad(Angle);
			tran.Rotation(ang, normal_vector, centre);
			return tran;
        }

		public void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
			DipDirection = xData.Item("DipDirection", DipDirection);
			Dip = xData.Item("Dip", Dip);
			Angle = xData.Item("Angle", Angle);
        }

		public XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
			xData.Item("DipDirection", DipDirection);
			xData.Item("Dip", Dip);
			xData.Item("Angle", Angle);
			return xData;
		}
	}
}
