using System.Collections.Generic;
using Tooler;

namespace RFC
{
    /// <summary>The caller's project: its library of property items.</summary>
    public interface ICAD3DProject
    {
        IList<object> PropertyLibrary { get; }
    }

    /// <summary>A project that takes loaded tool data.</summary>
    public interface ICAD3DStagedProject
    {
        void AddToolData(ToolData tool);
    }

    /// <summary>A joint (interface) property of the project.</summary>
    public class InterfaceData
    {
        public string ID { get; set; }

        public System.Windows.Media.Color Colour { get; set; }
    }

    /// <summary>A construction stage of the project.</summary>
    public class Stage
    {
    }
}
