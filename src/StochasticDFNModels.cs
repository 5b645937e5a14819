/*
 * Declares the contracts and option enums for stochastic DFN generation.
 * IUnivariateDistributionModel describes a one-variable distribution with a mean, standard
 * deviation and both absolute and relative bounds, which draws truncated samples and round-trips
 * through RFC XML elements. IStochasticDFNModel describes a generated fracture set identified by
 * its StochasticDFNType, whose geometry can be rebuilt, refreshed and cut against bounding
 * extents. The enums list fracture shapes, orientation models and distribution kinds.
 */
using System;
using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;
using System.ComponentModel.DataAnnotations;
using MathNet.Numerics.Statistics;
using RFC;
using Tooler;
using devDept.Graphics;

namespace DFN3DModel
{
    #region Interfaces

    public interface IUnivariateDistributionModel
    {
        #region Accessors

        UnivariateDistributionType Type { get; }
        string FileLabel { get; }
        double Mean { get; }
        double StdDev { get; }
        double Min { get; }
        double Max { get; }
        double RelMin { get; }
        double RelMax { get; }

        #endregion Accessors

        #region Public Methods

        void UpdateMean(double mu);

        void UpdateStdDev(double sigma);

        void UpdateMin(double min);

        void UpdateMax(double max);

        void UpdateRelativeMin(double min);

        void UpdateRelativeMax(double max);
        
        bool IsValid();

        double GetTruncatedSample();

        double[] GetTruncatedSamples(int n);
        
        #endregion Public Methods

        #region XML Methods

        /// <summary>
        /// Like ToolData.fromXML and toXML as called in DFNIO, these take the shared
        /// XDocumentWithMetadata as well as the element itself.
        /// </summary>
        void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc);

        RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc);
        #endregion XML Methods
    }

    public interface IStochasticDFNModel
    {
        #region Accessors

        StochasticDFNType StochasticType { get; }

        #endregion Accessors

        #region Updater Methods

        void UpdateGeometry();

        void RefreshGeometry();

        void TruncateGeometry();

        #endregion Updater Methods

        #region Utility Methods

        /// <summary>
        /// Both checks take a box as two corner points, bmin and bmax.
        /// </summary>
        bool DoExtentsSpan(Point3D bmin, Point3D bmax);

        bool CanTruncate(Point3D bmin, Point3D bmax);

        #endregion Utility Methods
    }
    #endregion Interfaces

    #region DFN Model

    public enum ShapeType
    {
        [DescriptionWithFileLabel("Quadrilateral", "Quadrilateral")]
        [Display(Name = "Quadrilateral")]
        QUAD,
        [DescriptionWithFileLabel("Circle", "Circle")]
        [Display(Name = "Circle")]
        CIRCLE,
        [DescriptionWithFileLabel("Ellipse", "Ellipse")]
        [Display(Name = "Ellipse")]
        ELLIPSE
    }

    public enum OrientationDistributionType
    {
        [DescriptionWithFileLabel("Fisher", "Fisher")]
        [Display(Name = "Fisher")]
        FISHER,
        [DescriptionWithFileLabel("DipDipDir", "DipDipDir")]
        [Display(Name = "Dip/Dip Dir.")]
        DIPDIPDIR
    }
    
    /// <summary>
    /// NONE is the zero value, so it is what an unset UnivariateDistributionType field holds.
    /// </summary>
    public enum UnivariateDistributionType
    {
        [DescriptionWithFileLabel("None", "None")]
        [Display(Name = "None")]
        NONE,
        [DescriptionWithFileLabel("Uniform", "Uniform")]
        [Display(Name = "Uniform")]
        UNIFORM,
        [DescriptionWithFileLabel("Normal", "Normal")]
        [Display(Name = "Normal")]
        NORMAL,
        [DescriptionWithFileLabel("Exponential", "Exponential")]
        [Display(Name = "Exponential")]
        EXPONENTIAL,
        [DescriptionWithFileLabel("LogNormal", "LogNormal")]
        [Display(Name = "Log-Normal")]
        LOGNORMAL
    }

    #endregion DFN Model
}
