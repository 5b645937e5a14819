/*
 * A DFN model whose geometry is a supplied list of Eyeshot entities, each drawn in the model's
 * property colour. Beyond the base DFNModel data it carries only PreserveFeatures and the source
 * FileName, which cloning and XML serialization pass on after the base class has handled its part.
 * The full constructor stores the geometry, joint count and colour, then refreshes the box corners
 * and recolours the entities.
 */
using devDept.Eyeshot.Entities;
using RFC;
using System.Collections.Generic;
using System.Drawing;

namespace DFN3DModel
{
    /// <summary>
    /// A IDFNModel class which inherits from Eyeshot's Mesh class.
    /// This IDFNModel can be used to create a 3D model from
    /// a given polyhedron.
    /// </summary>
    public class ImportDFNModel : DFNModel
    {
        #region Constructors

        /// <summary>
        /// Used when no file name has been set or loaded.
        /// </summary>
        public string FileName { get; set; } = "<unknown>";

        /// <summary>
        /// Constructor of a polyhedral type DFN model
        /// </summary>
        public ImportDFNModel(DFNSetModel parent, string name) : base(parent, name, "ImportedModel")
        {
        }
        public ImportDFNModel(DFNSetModel parent, string name, IList<Entity> geometry, IDictionary<devDept.Eyeshot.Block, BlockReference> blocks, int num_joints, string propID, Color propColour) : base(parent, name, "ImportedModel")
        {
            DFNPropertyID = propID;
            _NumberOfJoints = num_joints;
            _PropertyColor = propColour;
            _Geometry = geometry;
            // Both updates run only after the geometry and colour fields have been assigned.
            UpdateBoxCorners();
            UpdateProperties();
        }
        /// <summary>
        /// Builds a model with the same name, then copies d's data over through CloneData.
        /// </summary>
        public ImportDFNModel(DFNSetModel parent, ImportDFNModel d) : this(parent, d.Name)
        {
            CloneData(d);
        }

        public ImportDFNModel(DFNSetModel parent, ImportDFNModel d, string id) : this(parent, d)
        {
            ID = id;
        }
        #endregion
        #region Properties
        public bool PreserveFeatures { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Update the mesh properties on the model.
        /// </summary>

        public override void UpdateProperties()
        {
            foreach (var g in Geometry)
            {
                // byEntity makes each entity use its own Color, which is set here to the property
                // colour.
                g.ColorMethod = colorMethodType.byEntity;
                g.Color = _PropertyColor;
            }
        }
        /// <summary>
        /// Clone the model.
        /// </summary>

        public override object Clone(DFNSetModel parent_model)
        {
            var clone = new ImportDFNModel(parent_model, Name);
            clone.CloneData(this);
            return clone;
        }
        protected override void CloneData(Tooler.ToolData other)
        {
            // A source of any other type is ignored, base data included, so this model stays
            // unchanged.
            if (!(other is ImportDFNModel)) return;
            base.CloneData(other);
            var pmd = other as ImportDFNModel;
            this.PreserveFeatures = pmd.PreserveFeatures;
            FileName = pmd.FileName;
        }
        public override void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            // The base class reads first; the current values serve as defaults, so missing keys
            // leave PreserveFeatures and FileName as they were.
            base.fromXML(xData, xDoc);
            PreserveFeatures = xData.Item("PreserveFeatures", PreserveFeatures);
            FileName = xData.Item("FileName", FileName);
        }

        public override XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            base.toXML(xData, xDoc);
            xData.Item("PreserveFeatures", PreserveFeatures);
            xData.Item("FileName", FileName);
            return xData;
        }
        #endregion
    }
}
