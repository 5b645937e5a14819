/*
 * Enumerations of options for a DFN model: how fracture ends are treated, which stochastic pattern
 * generates fractures, and whether frequency is given as P30 or P32. Each value carries a display
 * name and, through DescriptionWithFileLabel, a description plus a separate label whose text uses
 * underscores or short forms in place of spaces.
 */
using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;
using System.ComponentModel.DataAnnotations;
using RFC;
using Tooler;

namespace DFN3DModel
{
    #region DFN Model

    /// <summary>
    /// ALL_CLOSED is the zero value, so it is what an unset EndConditionType field holds.
    /// </summary>
    public enum EndConditionType
    {
        [DescriptionWithFileLabel("All Closed", "All_Closed")]
        [Display(Name = "All Closed")]
        ALL_CLOSED,
        [DescriptionWithFileLabel("All Open", "All_Open")]
        [Display(Name = "All Open")]
        ALL_OPEN,
        [DescriptionWithFileLabel("Open At Contacts", "Open_At_Contacts")]
        [Display(Name = "Open At Contacts")]
        OPEN_AT_CONTACTS
    }

    public enum StochasticDFNType
    {
        [DescriptionWithFileLabel("Parallel", "Parallel")]
        [Display(Name = "Parallel")]
        PARALLEL,
        [DescriptionWithFileLabel("Cross Jointed", "Cross_Jointed")]
        [Display(Name = "Cross Jointed")]
        CROSS_JOINTED,
        [DescriptionWithFileLabel("Baecher", "Baecher")]
        [Display(Name = "Baecher")]
        BAECHER,
        [DescriptionWithFileLabel("Veneziano", "Veneziano")]
        [Display(Name = "Veneziano")]
        VENEZIANO,
        [DescriptionWithFileLabel("Voronoi", "Voronoi")]
        [Display(Name = "Voronoi")]
        VORONOI
    }

    public enum FractureFrequencyType
    {
        /// <summary>
        /// The file labels NumFVol and AreaFVol differ from both the enum names and the display
        /// text, so the three cannot be swapped for one another.
        /// </summary>
        [DescriptionWithFileLabel("No. Fractures Per Volume", "NumFVol")]
        [Display(Name = "P30 = (no. of fractures) / volume")]
        P30_FractureDensity,
        [DescriptionWithFileLabel("Area of Fractures Per Volume", "AreaFVol")]
        [Display(Name = "P32 = (area of fractures) / volume")]
        P32_FractureIntensity
    }

    #endregion DFN Model
}
