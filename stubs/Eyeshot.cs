// Stand-in for the Eyeshot CAD library's viewport, blocks, layers and materials (devDept.Eyeshot,
// devDept.Graphics, devDept.Serialization). Model is a plain stand-in for the viewport: Unlock
// checks and grants nothing.
using System.Collections.ObjectModel;

namespace devDept.Eyeshot
{
    public class Model
    {
        /// <summary>Checks and grants nothing: the stand-in has no licence to unlock.</summary>
        public void Unlock(string key) { }
    }

    public class Block
    {
        public Block(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class Layer
    {
        public Layer(string name, System.Drawing.Color color) { Name = name; Color = color; }
        public string Name { get; private set; }
        public System.Drawing.Color Color { get; set; }
    }

    public class BlockKeyedCollection : KeyedCollection<string, Block>
    {
        protected override string GetKeyForItem(Block item) { return item.Name; }
    }

    public class LayerKeyedCollection : KeyedCollection<string, Layer>
    {
        protected override string GetKeyForItem(Layer item) { return item.Name; }
    }

    public class MaterialKeyedCollection : KeyedCollection<string, devDept.Graphics.Material>
    {
        protected override string GetKeyForItem(devDept.Graphics.Material item) { return item.Name; }
    }
}

namespace devDept.Graphics
{
    public class Material
    {
        public Material(string name, System.Drawing.Color ambient) { Name = name; Ambient = ambient; }
        public string Name { get; private set; }
        public System.Drawing.Color Ambient { get; set; }
    }
}

namespace devDept.Serialization
{
    public enum serializationType { Compressed }
}
