/*
 * Defines the VENEZIANO kind of stochastic fracture model, whose property, geometry, refresh and
 * truncation hooks are all empty, so it generates no fractures. Construction, cloning and XML
 * reading and writing go through StochasticDFNModel, which builds the outer box from the parent's
 * extents.
 */
using System.ComponentModel.DataAnnotations;

using devDept.Eyeshot;
using devDept.Eyeshot.Entities;

using devDept.Geometry;
using devDept.Graphics;

using RFC;

using Tooler;


namespace DFN3DModel
{
    // See IStochasticDFNModel-s documentation comments to replicate this class.
    public class VenezianoDFNModel : StochasticDFNModel
    {
        public VenezianoDFNModel(DFNSetModel parent, string name)
                    : base(parent, name, "VenezianoModel")
        {
        }

        /// <summary>
        /// The base constructor takes Name and FileLabel from d and builds the outer box; CloneData
        /// then copies d's data.
        /// </summary>
        public VenezianoDFNModel(DFNSetModel parent, VenezianoDFNModel d)
            : base(parent, d)
        {
            CloneData(d);
        }

        /// <summary>
        /// ID is set after cloning, so this value replaces any ID copied from d.
        /// </summary>
        public VenezianoDFNModel(DFNSetModel parent, VenezianoDFNModel d, string id)
            : this(parent, d)
        {
            ID = id;
        }

        //////////////////////////////////////////////////////////////////////////
        // Overridden members
        //////////////////////////////////////////////////////////////////////////
        public override StochasticDFNType StochasticType { get => StochasticDFNType.VENEZIANO; }
        public override void UpdateProperties()
        {
        }

        public override void UpdateGeometry()
        {
        }
        public override void RefreshGeometry()
        {
        }

        public override void TruncateGeometry()
        {
        }

        public override object Clone(DFNSetModel parent_model)
        {
            // Only Name is passed, so the file label is "VenezianoModel", not this instance's
            // label.
            var x = new VenezianoDFNModel(parent_model, Name);
            x.CloneData(this);
            return x;
        }
        protected override void CloneData(ToolData other)
        {
            base.CloneData(other);
        }

        public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            // The base reader also rebuilds the outer box after loading.
            base.fromXML(xData, xDoc);
        }

        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);

            return xData;
        }
    }
}
