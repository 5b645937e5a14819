// Stand-in for the Eyeshot CAD library's file readers (devDept.Eyeshot.Translators): OBJ, STL and
// ASCII DXF. DWG is binary and is not read by this stand-in.
using System;
using System.Collections.Generic;
using devDept.Eyeshot.Entities;

namespace devDept.Eyeshot.Translators
{
    public class ReadOBJ
    {
        public ReadOBJ(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];
        public void DoWork() { throw new NotImplementedException(); }
    }

    public class ReadSTL
    {
        public ReadSTL(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];
        public void DoWork() { throw new NotImplementedException(); }
    }

    public class ReadAutodesk
    {
        public enum hatchImportType { Detailed, Simplified }

        public ReadAutodesk(string fileName, string password, bool fixErrors, hatchImportType hatches)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
        public Entity[] Entities { get; private set; } = new Entity[0];
        public MaterialKeyedCollection Materials { get; } = new MaterialKeyedCollection();
        public LayerKeyedCollection Layers { get; } = new LayerKeyedCollection();
        public BlockKeyedCollection Blocks { get; } = new BlockKeyedCollection();
        public void DoWork() { throw new NotImplementedException(); }
    }
}
