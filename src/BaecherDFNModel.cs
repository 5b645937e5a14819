/*
 * Generates one Baecher-style fracture set inside the parent set's outer box. Construction derives
 * default normal distributions from the parent box and draws location samples. Their count comes
 * from P30 density or P32 intensity times box volume. It then draws one size pair, dip, dip
 * direction, angle and Fisher orientation per location. GenerateGeometry turns the i-th entry of
 * every sample list into a rectangle on a plane, reshapes and clips it to the box, and merges the
 * results into one mesh in _Geometry. The sample lists and per-fracture meshes are the shared
 * state that toXML, fromXML and CloneData carry, so geometry can be rebuilt without drawing new
 * samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using d3 = devDept.Geometry;
using Eye = devDept.Eyeshot;
using Enty = devDept.Eyeshot.Entities;
using MathNet.Numerics.Random;
using System.Xml.Linq;

using Tooler;
using RFC;

namespace DFN3DModel
{
	/// <summary>
	/// A Baecher discrete fracture (joint) network stochastic model.
	/// </summary>

	public class BaecherDFNModel : StochasticDFNModel
	{
		//
		//	Properties and member variables mapping to the parameters
		//	necessary to generate a stochastic discrete fracture network using
		//	Baecher method as defined here - http://fractal.mae.ufl.edu/SoftwareStuff/GeneratingTools/BaecherJointNetworkGeneration.pdf
		//
		#region Baecher_member_variables

		/// <summary>
		/// Where N_30 is the mean number of fracture centers per cubic meter of rock mass per fracture set
		/// </summary>
		public double P30FractureDensity { get; set; } = 0.2;

		/// <summary>
		/// Where P_32 is the fracture area per unit sample volume.
		/// This frequency type is calculated such that the outer box will have at least the defined fracture intensity.
		/// </summary>
		public double P32FractureIntensity { get; set; } = 0.2;		

		/// <summary>
		/// Mean fracture dip and dip direction parametric type.  default.DipDipDir
		/// </summary>
		public OrientationDistributionType OrientationDistType { get; set; } = OrientationDistributionType.DIPDIPDIR;

		/// <summary>
		/// Mean fracture dip (pole) defined as the angle (degrees) from vertical. [0,90].  default = 36 degrees.
		/// </summary>
		public double MeanDip { get; set; } = 36.0;

		/// <summary>
		/// Mean fracture dip direction (pole) defined as the azimuth (degrees) of the projection of the normal line on a downward looking horizontal plane.
		/// [0,360).  default = 135 degrees.
		/// </summary>
		public double MeanDipDir { get; set; } = 135.0;

		/// <summary>
		/// Measure of fisher concentration or precision [0,inf)
		/// </summary>
		public double FisherK { get; set; } = 5.0;

		/// <summary>
		/// Initial location of a dfn.  Defaults to the parent box center.
		/// </summary>
		public d3.Point3D InitialLocation { get; set; } = new d3.Point3D(0, 0, 0);
		/// <summary>
		/// Uniform sampler over the outer box corners, rebuilt from the current corners by
		/// Initialize and ResampleDistributions, so fracture centers fall inside the box as it was
		/// at sampling time.
		/// </summary>
		private TriVariateUniformDistributionModel _XYZ_DM;

		#endregion Baecher_member_variables
		#region stochastic_samples

		//
		//	stochastic data
		//
		private IList<d3.Point3D> _Location_Samples = new List<d3.Point3D>();
		/// <summary>
		/// Parallel sample lists, where index i of each list describes fracture i;
		/// ResampleDistributions sizes them all from _Location_Samples.Count.
		/// </summary>
		private IList<double> _Length2_Samples = new List<double>();
		private IList<double> _Length1_Samples = new List<double>();
		private IList<double> _Dip_Samples = new List<double>();
		private IList<double> _DipDir_Samples = new List<double>();
		/// <summary>
		/// Fisher dip and dip direction in degrees, drawn around MeanDip and MeanDipDir;
		/// CreatePolygons reads these instead of _Dip_Samples and _DipDir_Samples when
		/// OrientationDistType is not DIPDIPDIR.
		/// </summary>
		private IList<double> _Fisher_Dip_Samples = new List<double>();
		private IList<double> _Fisher_DipDir_Samples = new List<double>();
		private IList<double> _Angle_Samples = new List<double>();
		/// <summary>
		/// Per-fracture meshes after shaping and clipping; the aggregate mesh in _Geometry is built
		/// from these, and TruncateGeometry clips these again without resampling.
		/// </summary>
		private IList<Enty.Mesh> _Polygons_As_Mesh = new List<Enty.Mesh>();

		#endregion
		#region constructor

		/// <summary>
		/// Creates a new BaecherDFNModel.
		/// </summary>
		/// <param name="parent">The parent DFNSetModel that is needed to determine the extents of the parent.</param>
		/// <param name="name">Arbitrary name given to this mesh</param>
		public BaecherDFNModel(DFNSetModel parent, string name)
			: base(parent, name, "BaecherModel")
		{
			// If the base precondition check fails, the object keeps null distribution models and
			// empty sample lists, and no geometry is generated.
			if (!IsPreConditionOK())
			{
				return;
			}

			// Initialize must run before GenerateGeometry, because it fills the sample lists
			// through ResampleDistributions.
			Initialize();
			GenerateGeometry();
		}

		#endregion constructor
		#region clone_constructor

		/// <summary>
		/// Copy constructor.  Same as Clone method.
		/// </summary>
		/// <param name="parent">The parent DFNSetModel of the copy</param>
		/// <param name="d">The source BaecherDFNModel</param>
		public BaecherDFNModel(DFNSetModel parent, BaecherDFNModel d)
			: base(parent, d)
		{
			// Copies settings, samples and meshes from d but does not call GenerateGeometry, so
			// the per-fracture meshes are taken as they are in the source.
			CloneData(d);
		}

		/// <summary>
		/// Copy constructor.  Same as Clone method.
		/// </summary>
		/// <param name="parent">The parent DFNSetModel of the copy</param>
		/// <param name="d">The source BaecherDFNModel</param>
		/// <param name="id">Internal ID value</param>
		public BaecherDFNModel(DFNSetModel parent, BaecherDFNModel d, string id)
			: this(parent, d)
		{
			// Assigned after copying, so the supplied identifier replaces whatever ID the copy
			// step set.
			ID = id;
		}

		#endregion clone_constructor
		#region public_members

		public override StochasticDFNType StochasticType { get { return StochasticDFNType.BAECHER; } }
		/// <summary>
		/// The shape of each fracture.
		/// </summary>
		public ShapeType Shape { get; set; }

		/// <summary>
		/// The 'length'  distribution model (the 'along strike' direction in the fracture plane)
		/// </summary>
		public DistributionModels Dimension1_DM { get; private set; }

		/// <summary>
		/// The 'width' distribution model (the 'downdip' direction in the fracture plane for DIPDIPDIR
		/// orientation types)
		/// </summary>
		public DistributionModels Dimension2_DM { get; private set; }

		/// <summary>
		/// How fracture frequency is calculated for this DFN.  Either P30 (density) or P32 intensity.
		/// </summary>
		public FractureFrequencyType FractureFreqType { get; set; }

		/// <summary>
		/// Rather or not FisherK is given as a standard deviation angle (degrees).
		/// </summary>
		public bool UseStdDev { get; set; }

		/// <summary>
		/// The dip distribution model
		/// </summary>
		public DistributionModels Dip_DM { get; private set; }

		/// <summary>
		/// The dip direction distribution model
		/// </summary>
		public DistributionModels DipDir_DM { get; private set; }

		/// <summary>
		/// The angle around the pole distribution model
		/// </summary>
		public DistributionModels Angle_DM { get; private set; }

		/// <summary>
		/// Rather or not an initial fracture center location will be stochastic.
		/// </summary>
		public bool IsInitialLocationStochastic { get; set; }

		/// <summary>
		/// Updates appearance properties only.
		/// </summary>
		public override void UpdateProperties()
		{
			// Only recolors existing entities; the samples and meshes are untouched and nothing is
			// rebuilt.
			foreach (Enty.Entity e in _Geometry)
			{
				e.Color = this._PropertyColor;
			}
		}

		/// <summary>
		/// Full refresh update of geometry.
		/// </summary>
		public override void UpdateGeometry()
		{
			// Clearing the box corners and calling SetExtents picks up the parent's current
			// extents, and the existing samples are reused, so the same fractures are rebuilt and
			// re-clipped against the current box.
			_Geometry.Clear();
			BoxMin = null;
			BoxMax = null;
			SetExtents();
			GenerateGeometry();
		}

		/// <summary>
		/// Computes a new geometry sampling from the defined (New!) distributions.  
		/// Historical data is erased.  Used when a user wants to create a new random sample of joints.
		/// </summary>
		public override void RefreshGeometry()
		{
			_Geometry.Clear();
			BoxMin = null;
			BoxMax = null;
			SetExtents();
			// Unlike UpdateGeometry, new samples are drawn before rebuilding, so every fracture
			// changes.
			ResampleDistributions();
			GenerateGeometry();
		}

		/// <summary>
		/// Clips all joint polygons to the outer box as necessary after a full refresh.
		/// </summary>
		public override void TruncateGeometry()
		{
			// Extents are refreshed first so clipping uses the parent's current box.
			SetExtents(); // take the parent.

			if (_Polygons_As_Mesh == null || !_Polygons_As_Mesh.Any())
			{
				return;
			}

			// Clips the already built meshes rather than the raw samples, so fractures dropped
			// earlier are not restored; a read-only copy of the list is the input.
			_Polygons_As_Mesh = TruncatePolygonsToOuter(_Polygons_As_Mesh.ToList().AsReadOnly());

			// If nothing survives clipping, _Geometry, the joint count and both frequencies keep
			// their previous values.
			if (_Polygons_As_Mesh.Any())
			{
				_Geometry.Clear();
				ConstructAggregateGeometry();
				UpdateBoxCorners();
				if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
				{
					_ParentModel.UpdateBoxCorners();
				}
				_NumberOfJoints = _Polygons_As_Mesh.Count;

				// The frequency that was not the input is derived from the surviving count.
				// Example: 10 joints with mean dimensions 2 and 3 in a 10 by 10 by 10 box give P32
				// = 10*2*3/1000 = 0.06.
				if (FractureFreqType == FractureFrequencyType.P30_FractureDensity)
				{
					d3.Size3D volB = _OuterBox.BoxSize;
					double volume = volB.X * volB.Y * volB.Z;
					P32FractureIntensity = (_NumberOfJoints * Dimension1_DM.Distribution.Mean * Dimension2_DM.Distribution.Mean) / volume;
				}
				else if (FractureFreqType == FractureFrequencyType.P32_FractureIntensity)
				{
					d3.Size3D volB = _OuterBox.BoxSize;
					double volume = volB.X * volB.Y * volB.Z;
					// Example: 10 joints in a box of volume 1000 give P30 = 10/1000 = 0.01.
					P30FractureDensity = _NumberOfJoints / volume;
				}
			}
		}

		/// <summary>
		/// Redefines the distributions for this model for new random sampling.
		/// </summary>
		public void ResampleDistributions()
		{
			// Rebuilt from the current outer corners so that new centers follow any change to the
			// box.
			_XYZ_DM = new TriVariateUniformDistributionModel(_OuterBoxMin, _OuterBoxMax);
			if (FractureFreqType == FractureFrequencyType.P30_FractureDensity)
			{
				d3.Size3D volB = _OuterBox.BoxSize;
				// Example: a 10 by 10 by 10 box with P30 = 0.2 gives ceil(200) = 200 centers; the
				// ceiling means any positive density in a nonzero box yields at least one center.
				int amount = System.Convert.ToInt32(Math.Ceiling(volB.X * volB.Y * volB.Z * P30FractureDensity));
				_Location_Samples = _XYZ_DM.GetSamples(amount);
			}
			else if (FractureFreqType == FractureFrequencyType.P32_FractureIntensity)
			{
				d3.Size3D volB = _OuterBox.BoxSize;
				// The target fracture area is divided by the mean fracture area. Example: volume
				// 1000, P32 = 0.2 and mean dimensions 2 and 5 give ceil(1000*0.2/10) = 20 centers.
				// For any other frequency type, the previous locations are kept.
				int amount = System.Convert.ToInt32(Math.Ceiling(volB.X * volB.Y * volB.Z * P32FractureIntensity / (Dimension1_DM.Distribution.Mean * Dimension2_DM.Distribution.Mean)));
				_Location_Samples = _XYZ_DM.GetSamples(amount);
			}
			
			// Every list below is sized from _Location_Samples.Count, so locations must be drawn
			// before these calls.
			ResampleLength2();
			ResampleLength1();
			ResampleDip();
			ResampleDipDirection();
			ResampleAngle();

			ResampleFisherDipDipDir();
		}

		/// <summary>
		/// Redefines the observations for the Dimension 2 distribution type.
		/// </summary>
		public void ResampleLength2()
		{
			// One truncated draw per location, so the list stays index-aligned with
			// _Location_Samples.
			_Length2_Samples = Dimension2_DM.Distribution.GetTruncatedSamples(_Location_Samples.Count());
		}

		/// <summary>
		/// Redefines the observations for the Dimension 1 distribution type.
		/// </summary>
		public void ResampleLength1()
		{
			_Length1_Samples = Dimension1_DM.Distribution.GetTruncatedSamples(_Location_Samples.Count());
		}

		/// <summary>
		/// Redefines the observations for the dip distribution type.
		/// </summary>
		public void ResampleDip()
		{
			_Dip_Samples = Dip_DM.Distribution.GetTruncatedSamples(_Location_Samples.Count());
		}

		/// <summary>
		/// Redefines the observations for the dip direction distribution type.
		/// </summary>
		public void ResampleDipDirection()
		{
			_DipDir_Samples = DipDir_DM.Distribution.GetTruncatedSamples(_Location_Samples.Count());
		}

		/// <summary>
		/// Redefines the observations for the angle distribution type.
		/// </summary>
		public void ResampleAngle()
		{
			_Angle_Samples = Angle_DM.Distribution.GetTruncatedSamples(_Location_Samples.Count());
		}

		/// <summary>
		/// Redefines the observations for the fisher probability distribution types for both
		/// dip and dip direction.
		/// Reference - http://mathworld.wolfram.com/SphericalDistributionPlotPoints.html
		/// </summary>
		public void ResampleFisherDipDipDir()
		{
			// Capacity only: the lists start empty and receive exactly one value per location in
			// the loop below.
			_Fisher_Dip_Samples = new List<double>(_Location_Samples.Count());
			_Fisher_DipDir_Samples = new List<double>(_Location_Samples.Count());

			var rnd = SystemRandomSource.Default;
			double M_TWOPI = 2.0 * Math.PI;

			for (int cnt = 0; cnt < _Location_Samples.Count(); cnt++)
			{
				// k is the Fisher concentration. With UseStdDev, FisherK is read as an angle in
				// degrees and converted to a concentration through ln(0.3173)/(cos(angle) - 1).
				// Example: FisherK = 10 gives cos = 0.9848 and k ≈ -1.1479/-0.0152 ≈ 75.6.
				double k = UseStdDev ? (Math.Log(0.3173) / (Math.Cos(d3.Utility.DegToRad(FisherK)) - 1)) : FisherK;
				// The starting value is outside [-1, 1], which forces at least one pass of the
				// rejection loop.
				double cosCo = double.MinValue;
				// Draws the cosine of the angle from the mean pole as 1 + ln(1 - Y)/k. Because Y
				// is in [0, 1), the log is never positive, so only values below -1 are rejected
				// and redrawn. The IY > 0 check keeps ln(0) out. Example: k = 5 and Y = 0.5 give
				// cosCo ≈ 0.861, so co ≈ 30.6 degrees. k = 0 is the uniform limit, 1 - 2Y.
				while (cosCo < -1.0 || 1.0 < cosCo)
				{
					double Y = rnd.NextDouble();
					double IY = 1.0 - Y;
					if (IY > 0.0)
						cosCo = k == 0.0 ? 1.0 - 2.0 * Y : Math.Log(IY) / k + 1.0;
				}

				// A uniform X gives a uniform azimuth around the mean pole, so the spread is
				// circularly symmetric.
				double X = rnd.NextDouble();
				double co = Math.Acos(cosCo);
				double i_a = X * M_TWOPI;
				// The mean orientation becomes the two angles of the rotation M: _lat the azimuth
				// and _long the elevation of the mean pole. Example: MeanDip 36 and MeanDipDir 135
				// give _lat = 315 degrees and _long = 54 degrees, both in radians; _lat is wrapped
				// back by one turn if it passes 2π.
				double _lat = d3.Utility.DegToRad(MeanDipDir + 180.0);
				double _long = d3.Utility.DegToRad(90.0 - MeanDip);
				if (_lat > M_TWOPI)
					_lat -= M_TWOPI;

				// M rotates the local sample vector, whose z axis is the mean pole, into model
				// coordinates; it depends only on the mean and not on the loop index.
				double[,] M =
					{{Math.Cos(_lat + Math.PI / 2.0), Math.Sin(_long) * Math.Cos(_lat + Math.PI), Math.Cos(_long) * Math.Cos(_lat)},
						{Math.Sin(_lat + Math.PI / 2.0), Math.Sin(_long) * Math.Sin(_lat + Math.PI), Math.Cos(_long) * Math.Sin(_lat)},
						{0.0, Math.Cos(_long), Math.Sin(_long)}};

				// Unit vector at angle co from the local z axis and at azimuth i_a around it.
				double[] tempCo = new double[3];
				tempCo[0] = Math.Cos(i_a) * Math.Sin(co);
				tempCo[1] = Math.Sin(i_a) * Math.Sin(co);
				tempCo[2] = Math.Cos(co);

				double[] pole = d3.Matrix.Multiply(M, tempCo);

				// Asin of the z component gives the elevation of the rotated vector, in [-π/2,
				// π/2].
				double dip = Math.Asin(pole[2]);
				var dipDir = 0.0;

				// A vertical vector has no defined azimuth, so its dip direction stays 0.
				// Otherwise Atan2 returns a value in [-π, π], and any value below π is shifted up
				// by π.
				if (dip != (Math.PI / 2.0))
				{
					dipDir = Math.Atan2(pole[1], pole[0]);

					if (dipDir < Math.PI)
						dipDir += Math.PI;
				}

				// A downward vector is turned into its upward equivalent by negating the elevation
				// and rotating the azimuth by half a turn; the result is then wrapped back by one
				// turn if it passes 2π.
				if (dip < 0.0)
				{
					dip *= -1.0;
					dipDir += Math.PI;
				}

				if (dipDir > M_TWOPI)
					dipDir -= M_TWOPI;

				// Stored in degrees; dip is 90 minus the elevation, so a vertical vector gives dip
				// 0 and a horizontal one gives dip 90.
				_Fisher_DipDir_Samples.Add(d3.Utility.RadToDeg(dipDir));
				_Fisher_Dip_Samples.Add(90.0 - d3.Utility.RadToDeg(dip));
			}
		}

		#endregion public_members

		#region xml_serialization
		/// <summary>
		/// This method sets values from a previously generated XML.
		/// </summary>
		/// <param name="xData">the source xml element</param>
		public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			// The base state is read first; the key names below must match those written by toXML.
			base.fromXML(xData, xDoc);

			Shape = xData.Item("Shape", Shape);
			Dimension1_DM = fromXML_DistributionModel(xData, xDoc, "Dimension1_DM");
			Dimension2_DM = fromXML_DistributionModel(xData, xDoc, "Dimension2_DM");

			FractureFreqType = xData.Item("FractureFreqType", FractureFreqType);
			P30FractureDensity = xData.Item("P30FractureDensity", P30FractureDensity);
			P32FractureIntensity = xData.Item("P32FractureIntensity", P32FractureIntensity);

			OrientationDistType = xData.Item("OrientationDistType", OrientationDistType);

			MeanDip = xData.Item("MeanDip", MeanDip);
			MeanDipDir = xData.Item("MeanDipDir", MeanDipDir);
			FisherK = xData.Item("FisherK", FisherK);
			// FisherKStdDev is the stored key for UseStdDev.
			UseStdDev = xData.Item("FisherKStdDev", UseStdDev);

			Dip_DM = fromXML_DistributionModel(xData, xDoc, "Dip_DM");
			DipDir_DM = fromXML_DistributionModel(xData, xDoc, "DipDir_DM");
			Angle_DM = fromXML_DistributionModel(xData, xDoc, "Angle_DM");

			IsInitialLocationStochastic = xData.Item("IsInitialLocationStochastic", IsInitialLocationStochastic);

			double ix = xData.Item("InitialLocation_X", InitialLocation.X);
			double iy = xData.Item("InitialLocation_Y", InitialLocation.Y);
			double iz = xData.Item("InitialLocation_Z", InitialLocation.Z);
			InitialLocation = new d3.Point3D(ix, iy, iz);

			// The sampler is replaced only when an element for it is stored. It is built with
			// origin corners and then read from that element.
			XObjectElement trivar = xData.ObjectElement("_XYZ_DM");
			if (trivar != null)
			{
				_XYZ_DM = new TriVariateUniformDistributionModel(new d3.Point3D(), new d3.Point3D());
				_XYZ_DM.fromXML(trivar, xDoc);
			}

			// Points are stored flat as X0, Y0, Z0, X1 and so on, with the count under
			// _Location_Samples; 0 and 0.0 are passed as the defaults for the count and the
			// coordinates.
			int count = xData.Item("_Location_Samples", 0);
			_Location_Samples = new List<d3.Point3D>(count);
			for (int i = 0; i < count; i++)
			{
				double x = xData.Item("X" + i.ToString(), 0.0);
				double y = xData.Item("Y" + i.ToString(), 0.0);
				double z = xData.Item("Z" + i.ToString(), 0.0);
				_Location_Samples.Add(new d3.Point3D(x, y, z));
			}

			_Length2_Samples = fromXML_ListDouble(xData, "_Length2_Samples");
			_Length1_Samples = fromXML_ListDouble(xData, "_Length1_Samples");
			_Dip_Samples = fromXML_ListDouble(xData, "_Dip_Samples");
			_DipDir_Samples = fromXML_ListDouble(xData, "_DipDir_Samples");
			_Fisher_Dip_Samples = fromXML_ListDouble(xData, "_Fisher_Dip_Samples");
			_Fisher_DipDir_Samples = fromXML_ListDouble(xData, "_Fisher_DipDir_Samples");
			_Angle_Samples = fromXML_ListDouble(xData, "_Angle_Samples");
			// The stored meshes are loaded as they are; _Geometry is not rebuilt in this method.
			_Polygons_As_Mesh = fromXML_ListEntity<Enty.Mesh>(xData, xDoc,  "_Polygons_As_Mesh");
		}

		/// <summary>
		/// This method creates an XML fragment that represents this object.
		/// </summary>
		/// <returns>An XElement that represents this object.</returns>
		public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
		{
			// Writes the base state first, mirroring the read order in fromXML.
			base.toXML(xData, xDoc);

			xData.Item("Shape", Shape);
			toXML_DistributionModel(xData, xDoc, Dimension1_DM, "Dimension1_DM");
			toXML_DistributionModel(xData, xDoc, Dimension2_DM, "Dimension2_DM");

			xData.Item("FractureFreqType", FractureFreqType);
			xData.Item("P30FractureDensity", P30FractureDensity);
			xData.Item("P32FractureIntensity", P32FractureIntensity);

			xData.Item("OrientationDistType", OrientationDistType);
			xData.Item("MeanDip", MeanDip);
			xData.Item("MeanDipDir", MeanDipDir);
			xData.Item("FisherK", FisherK);
			xData.Item("FisherKStdDev", UseStdDev);
			toXML_DistributionModel(xData, xDoc, Dip_DM, "Dip_DM");
			toXML_DistributionModel(xData, xDoc, DipDir_DM, "DipDir_DM");
			toXML_DistributionModel(xData, xDoc, Angle_DM, "Angle_DM");

			xData.Item("IsInitialLocationStochastic", IsInitialLocationStochastic);

			xData.Item("InitialLocation_X", this.InitialLocation.X);
			xData.Item("InitialLocation_Y", this.InitialLocation.Y);
			xData.Item("InitialLocation_Z", this.InitialLocation.Z);

			// Written only when a sampler exists, which matches the null check made when reading.
			if (_XYZ_DM != null)
			{
				var xyzDM = new XObjectElement("_XYZ_DM", typeof(TriVariateUniformDistributionModel));
				xData.Add(_XYZ_DM.toXML(xyzDM, xDoc));
			}

			// The count is written first so that fromXML knows how many indexed X, Y and Z items
			// to read.
			xData.Item("_Location_Samples", _Location_Samples.Count);
			for (int i = 0; i < _Location_Samples.Count(); i++)
			{
				xData.Item("X" + i.ToString(), _Location_Samples[i].X);
				xData.Item("Y" + i.ToString(), _Location_Samples[i].Y);
				xData.Item("Z" + i.ToString(), _Location_Samples[i].Z);
			}
			toXML_ListDouble(xData, _Length2_Samples, "_Length2_Samples");
			toXML_ListDouble(xData, _Length1_Samples, "_Length1_Samples");
			toXML_ListDouble(xData, _Dip_Samples, "_Dip_Samples");
			toXML_ListDouble(xData, _DipDir_Samples, "_DipDir_Samples");
			toXML_ListDouble(xData, _Fisher_Dip_Samples, "_Fisher_Dip_Samples");
			toXML_ListDouble(xData, _Fisher_DipDir_Samples, "_Fisher_DipDir_Samples");
			toXML_ListDouble(xData, _Angle_Samples, "_Angle_Samples");

			toXML_ListEntity(xData, xDoc, _Polygons_As_Mesh, "_Polygons_As_Mesh");

			return xData;
		}


		/// <summary>
		/// Cloning method for creating a copy.
		/// </summary>
		/// <param name="parent_model">new parent DFNSetModel for the copy</param>
		/// <returns></returns>
		public override object Clone(DFNSetModel parent_model)
		{
			// Builds a model through the sampling constructor, then CloneData replaces its
			// settings, samples and meshes with copies taken from this model.
			var clone = new BaecherDFNModel(parent_model, base.Name);
			clone.CloneData(this);
			return clone;
		}

		#endregion xml_serialization
		#region protected_methods

		protected override void CloneData(ToolData other)
		{
			// A source of any other type is ignored completely, including the base part of the
			// copy.
			if (!(other is BaecherDFNModel))
				return;

			base.CloneData(other);

			BaecherDFNModel s = other as BaecherDFNModel;

			Shape = s.Shape;

			// New DistributionModels objects are constructed from the source's models rather than
			// assigned by reference.
			Dimension1_DM = new DistributionModels(s.Dimension1_DM);
			Dimension2_DM = new DistributionModels(s.Dimension2_DM);

			FractureFreqType = s.FractureFreqType;
			P30FractureDensity = s.P30FractureDensity;
			P32FractureIntensity = s.P32FractureIntensity;

			OrientationDistType = s.OrientationDistType;
			MeanDip = s.MeanDip;
			MeanDipDir = s.MeanDipDir;
			FisherK = s.FisherK;
			UseStdDev = s.UseStdDev;

			Dip_DM = new DistributionModels(s.Dip_DM);
			DipDir_DM = new DistributionModels(s.DipDir_DM);
			Angle_DM = new DistributionModels(s.Angle_DM);

			IsInitialLocationStochastic = s.IsInitialLocationStochastic;
			InitialLocation = new d3.Point3D(s.InitialLocation.X, s.InitialLocation.Y, s.InitialLocation.Z);

			// Built from the source's sampler; this line requires s._XYZ_DM to be set.
			_XYZ_DM = new TriVariateUniformDistributionModel(s._XYZ_DM);

			// Each list is replaced by a new one and refilled, so the copy has the source's count
			// and order; points are rebuilt as new Point3D values.
			_Location_Samples = new List<d3.Point3D>();
			foreach (d3.Point3D p in s._Location_Samples)
			{
				_Location_Samples.Add(new d3.Point3D(p.X, p.Y, p.Z));
			}

			_Length2_Samples = new List<double>();
			foreach (double v in s._Length2_Samples)
			{
				_Length2_Samples.Add(v);
			}

			_Length1_Samples = new List<double>();
			foreach (double v in s._Length1_Samples)
			{
				_Length1_Samples.Add(v);
			}

			_Dip_Samples = new List<double>();
			foreach (double v in s._Dip_Samples)
			{
				_Dip_Samples.Add(v);
			}

			_DipDir_Samples = new List<double>();
			foreach (double v in s._DipDir_Samples)
			{
				_DipDir_Samples.Add(v);
			}

			_Fisher_Dip_Samples = new List<double>();
			foreach (double v in s._Fisher_Dip_Samples)
			{
				_Fisher_Dip_Samples.Add(v);
			}

			_Fisher_DipDir_Samples = new List<double>();
			foreach (double v in s._Fisher_DipDir_Samples)
			{
				_Fisher_DipDir_Samples.Add(v);
			}

			_Angle_Samples = new List<double>();
			foreach (double v in s._Angle_Samples)
			{
				_Angle_Samples.Add(v);
			}

			// The list is replaced and each mesh is cloned, so the meshes are not shared with the
			// source.
			_Polygons_As_Mesh = new List<Enty.Mesh>();
			foreach (var p in s._Polygons_As_Mesh)
			{
				_Polygons_As_Mesh.Add(p.Clone() as Enty.Mesh);
			}
		}
		#endregion protected_methods
		#region private_methods

		private void Initialize()
		{
			//
			//	Create default model
			//
			var boxMin = _ParentModel.BoxMin;
			var boxMax = _ParentModel.BoxMax;
			var boxSize = new d3.Size3D(boxMin, boxMax);
			// Default fracture dimensions are a fifth of the parent box's X and Y sizes. Example:
			// a 50 by 20 box gives mean dimensions 10 and 4.
			double width = boxSize.X / 5.0;
			double height = boxSize.Y / 5.0;
			double delta, min, max;

			// The initial location is the center of the parent box.
			InitialLocation = (boxMin + boxMax) / 2.0;
			// SetExtents must run before the sampler is built, because the sampler reads
			// _OuterBoxMin and _OuterBoxMax.
			SetExtents();
			_XYZ_DM = new TriVariateUniformDistributionModel(_OuterBoxMin, _OuterBoxMax);

			// Each default is a normal distribution with a spread of 0.3 times its mean, and min
			// and max arguments of three times that spread. Example: width 10 gives delta 3 and
			// min = max = 9.
			delta = 0.3 * width; min = 3.0 * delta; max = 3.0 * delta;
			Dimension1_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(width, delta, min, max));

			delta = 0.3 * height; min = 3.0 * delta; max = 3.0 * delta;
			Dimension2_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(height, delta, min, max));

			// Dip 36 and dip direction 135 match the defaults of MeanDip and MeanDipDir.
			int ddip = 36;
			delta = 0.3 * ddip; min = 3.0 * delta; max = 3.0 * delta;
			Dip_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(ddip, delta, min, max));

			int dd = 135;
			delta = 0.3 * dd; min = 3.0 * delta; max = 3.0 * delta;
			DipDir_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(dd, delta, min, max));

			int theta = 5;
			// The angle uses a fixed spread of 1 instead of 0.3 times its mean of 5.
			delta = 1; min = 3.0 * delta; max = 3.0 * delta;
			Angle_DM = new DistributionModels(UnivariateDistributionType.NORMAL, new UnivariateParameters(theta, delta, min, max));

			// Fills every sample list so the constructor can go on to GenerateGeometry.
			ResampleDistributions();
		}

		/// <summary>
		/// Defines joint shape and puts together the component triangles into one mesh.
		/// </summary>
		/// <returns></returns>
		private void GenerateGeometry()
		{
			//	And in 3D, each fracture pseudo-joint will have a plane at its position with the
			//	given orientation.  This lets us create a joint that can be clipped/trimmed
			//	to the outter parent box.
			//
			_Polygons_As_Mesh = CreatePolygons();

			// With no polygons, _Geometry stays as the caller left it, and the joint count and
			// derived frequency become 0.
			if (_Polygons_As_Mesh.Any())
			{
				ConstructAggregateGeometry();
				UpdateBoxCorners();
				// The parent's corners are computed only when they are missing.
				if (_ParentModel.BoxMin == null || _ParentModel.BoxMax == null)
				{
					_ParentModel.UpdateBoxCorners();
				}
			}
			_NumberOfJoints = _Polygons_As_Mesh.Count;

			// Same derivation as in TruncateGeometry: whichever frequency was not the input is
			// recomputed from the polygon count.
			if (FractureFreqType == FractureFrequencyType.P30_FractureDensity)
			{
				d3.Size3D volB = _OuterBox.BoxSize;
				double volume = volB.X * volB.Y * volB.Z;
				P32FractureIntensity = (_NumberOfJoints * Dimension1_DM.Distribution.Mean * Dimension2_DM.Distribution.Mean) / volume;
			}
			else if (FractureFreqType == FractureFrequencyType.P32_FractureIntensity)
			{
				d3.Size3D volB = _OuterBox.BoxSize;
				double volume = volB.X * volB.Y * volB.Z;
				P30FractureDensity = _NumberOfJoints / volume;
			}
		}

		/// <summary>
		/// Merge meshes to create a single output geometry.
		/// </summary>
		private void ConstructAggregateGeometry()
		{
			if (!_Polygons_As_Mesh.Any())
				return;

			// All fracture meshes are merged into one entity on a layer named after this model, so
			// the set appears as a single item in _Geometry.
			Enty.Mesh aggregateMesh = Aux.ConcatMeshes(_Polygons_As_Mesh);
			aggregateMesh.LayerName = base.Name;
			aggregateMesh.ColorMethod = Enty.colorMethodType.byLayer;
			aggregateMesh.Color = _PropertyColor;
			_Geometry.Add(aggregateMesh);
		}
		
		private IList<Enty.Mesh> CreatePolygons()
		{
			// min number of fractures we have across all the (random) distributions
			int minimum_count = new List<int>() { _Length1_Samples.Count(), _Length2_Samples.Count(), _Location_Samples.Count(), _Dip_Samples.Count(), _DipDir_Samples.Count(), _Angle_Samples.Count() }.Min();
					   
			List<Enty.Mesh> meshPolygons = new List<Enty.Mesh>();
			for (int i = 0; i < minimum_count; i++)
			{
				// The Fisher lists are used for any orientation type other than DIPDIPDIR; the
				// angle sample is applied in both cases.
				d3.Transformation rotXfm = OrientationDistType == OrientationDistributionType.DIPDIPDIR?
					GetOrientationTransformation(_Dip_Samples[i], _DipDir_Samples[i], _Angle_Samples[i], d3.Point3D.Origin)
					: GetOrientationTransformation(_Fisher_Dip_Samples[i], _Fisher_DipDir_Samples[i], _Angle_Samples[i], d3.Point3D.Origin);
				// Rotating the local z axis gives the fracture's normal, and the plane is centered
				// at the sampled location.
				d3.Vector3D evec = new d3.Vector3D(0, 0, 1);
				evec.TransformBy(rotXfm);
				d3.Plane p = new d3.Plane(_Location_Samples[i], evec);

				double size1 = _Length1_Samples[i];
				double size2 = _Length2_Samples[i];
				// Starting half of each size back from the origin centers the quad on the plane's
				// origin. Example: sizes 4 and 2 give a start corner at (-2, -1).
				double xt = (-0.5 * size1);
				double yt = (-0.5 * size2);

				Enty.Mesh m = MakeQuadAsMesh(
					p,
					new d3.Point2D(xt, yt),
					size1,
					size2,
					out IList<d3.Point3D> corners,
					out Enty.ICurve quadContour);

				// A quad that cannot be built is skipped, so the polygon count can be lower than
				// the sample count.
				if (m == null)
					continue;

				// The corners of the rectangle are tested against the outer box. A quad found
				// outside is dropped, one found inside is kept whole, and any other is clipped.
				if (_ParentModel.ClipDFNsToBoundingBox)
				{
					(bool bInside, bool bOutside) = ArePointsInsideOutside(_OuterBoxMin, _OuterBoxMax, corners);

					if (bOutside)
						continue;

					// Non-rectangular shapes are fitted to the quad's outline after the box test,
					// so that test always uses the rectangle's corners.
					m = Shape == ShapeType.QUAD ? m : FitShapeAsMesh(Shape, quadContour, p, size1, size2);

					if (!m.IsValid())
						continue;

					// If clipping fails, the fracture is dropped.
					if (bInside)
						meshPolygons.Add(m);
					else if (CanClipPolygonAsMeshToVolume(_OuterBox, m, out Enty.Mesh clipped))
						meshPolygons.Add(clipped);
				}
				else
				{
					m = Shape == ShapeType.QUAD ? m : FitShapeAsMesh(Shape, quadContour, p, size1, size2);
					if (m.IsValid())
						meshPolygons.Add(m);
				}
			}
			return meshPolygons;
		}

		/// <summary>
		/// Computes a transformation matrix based on the polllines dip, dip direction and angle.
		/// </summary>
		/// <param name="a">angle between:0[deg],360[deg].</param>
		/// <param name="d">dip: 0[deg]-90[deg].</param>
		/// <param name="dd">dip direction: 0[deg]-360[deg].</param>
		/// <param name="ctr">center of rotation.</param>
		/// <returns>Transformation.</returns>
		private d3.Transformation GetOrientationTransformation(double d, double dd, double a, d3.Point3D ctr)
		{
			// The dip, dip direction and angle, in degrees, are packed into a plane model and
			// passed with the center to the overload that builds the rotation.
			DipDipDirectionPlaneModel dpm = new DipDipDirectionPlaneModel() { Dip = d, DipDirection = dd, Angle = a };
			return GetOrientationTransformation(dpm, ctr);
		}
		#endregion private_methods
	}
}
