using System;
using RFC;
using Color = System.Windows.Media.Color;

namespace Tooler
{
    /// <summary>A named tool of the project with an ID, a file label and a colour.</summary>
    public abstract class ToolData
    {
        protected ToolData(string name, string fileLabel, Color colour)
        {
            Name = name;
            FileLabel = fileLabel;
            Colour = colour;
            ID = Guid.NewGuid().ToString();
        }

        public string Name { get; protected set; }

        public string ID { get; protected set; }

        public string FileLabel { get; protected set; }

        public Color Colour { get; protected set; }

        /// <summary>Reads ID first, then Name and Colour.</summary>
        public virtual void fromXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            ID = xData.Item("ID", ID);
            Name = xData.Item("Name", Name);
            Colour = Color.FromArgb(xData.Item("Colour_A", Colour.A), xData.Item("Colour_R", Colour.R),
                xData.Item("Colour_G", Colour.G), xData.Item("Colour_B", Colour.B));
        }

        public virtual XObjectElement toXML(XObjectElement xData, XDocumentWithMetadata xDoc)
        {
            xData.Item("ID", ID);
            xData.Item("Name", Name);
            xData.Item("Colour_A", Colour.A);
            xData.Item("Colour_R", Colour.R);
            xData.Item("Colour_G", Colour.G);
            xData.Item("Colour_B", Colour.B);
            return xData;
        }

        protected abstract void CloneData(ToolData other);

        public void CloneID(ToolData other)
        {
            ID = other.ID;
        }
    }
}
