/*
 * A stochastic DFN model tagged with the Voronoi type whose property and geometry hooks do
 * nothing, so it builds no geometry of its own. Copying, cloning and XML input and output hand
 * straight over to the base model's data handling.
 */
using System;
using RFC;
using Tooler;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using devDept.Eyeshot;

namespace DFN3DModel
{
    public class VoronoiDFNModel : StochasticDFNModel
    {
        public VoronoiDFNModel(DFNSetModel parent, string name) : base(parent, name, "VoronoiModel") { }

        public VoronoiDFNModel(DFNSetModel parent, VoronoiDFNModel d) : base(parent, d)
        {
            CloneData(d);
        }

        public VoronoiDFNModel(DFNSetModel parent, VoronoiDFNModel d, string id) : this(parent, d)
        {
            // Copies d as the constructor above does, then replaces the copied ID with the given
            // one.
            ID = id;
        }

        public override StochasticDFNType StochasticType { get { return StochasticDFNType.VORONOI; } }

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
            // The new model starts with this model's name under the given parent, then takes this
            // model's data through CloneData.
            VoronoiDFNModel newSim = new VoronoiDFNModel(parent_model, Name);
            newSim.CloneData(this);

            return newSim;
        }

        protected override void CloneData(ToolData other)
        {
            base.CloneData(other);
        }

        public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.fromXML(xData, xDoc);
        }

        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);

            return xData;
        }
    }
}
