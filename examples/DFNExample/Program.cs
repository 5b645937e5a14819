// A caller's part: makes a DFN set in a small project, prints its members and exported meshes,
// saves it beside a project file and loads it into a new project.
// Usage: DFNExample <folder> [fractures.obj|.stl|.dxf]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DFN3DModel;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using RFC;
using Tooler;
using MediaColor = System.Windows.Media.Color;

class Project : ICAD3DProject, ICAD3DStagedProject
{
    public IList<object> PropertyLibrary { get; } = new List<object>
    {
        new InterfaceData { ID = "Joint", Colour = MediaColor.FromArgb(255, 200, 60, 60) },
        new InterfaceData { ID = "Bedding", Colour = MediaColor.FromArgb(255, 60, 60, 200) }
    };

    public List<ToolData> Tools { get; } = new List<ToolData>();

    public void AddToolData(ToolData tool) { Tools.Add(tool); }
}

static class Program
{
    static void Print(DFNSetModel set, Project project)
    {
        Console.WriteLine($"Set '{set.Name}' box {set.BoxMin} to {set.BoxMax}");
        foreach (var m in set.DFNItems)
            Console.WriteLine($"  {m.Name} ({m.GetType().Name}): {m.NumberOfJoints} joints");
        foreach (var (mesh, id, parts) in set.GetTessellatedEntities(set.BoxMin, set.BoxMax))
            Console.WriteLine($"  export: {mesh.Triangles.Length} triangles, property {id}, colour {AuxCADProject.GetDFNPropertyColorFromID(project, id).Name}, parts {string.Join("+", parts)}");
    }

    static int Main(string[] args)
    {
        if (args.Length < 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: DFNExample <folder> [fractures.obj|.stl|.dxf]");
            return 1;
        }
        var project = new Project();
        var joint = AuxCADProject.GetDFNProperties(project)[0];
        var set = new DFNSetModel("Example set", joint.ID, AuxCADProject.GetDFNPropertyColorFromID(project, joint.ID),
            new Point3D(0, 0, 0), new Point3D(20, 20, 10));
        set.AddDFN(new BaecherDFNModel(set, "Baecher"));
        set.AddDFN(new ParallelDFNModel(set, "Parallel"));
        var cross = new CrossJointedDFNModel(set, "Cross-jointed");
        cross.SetBeddingProperty("Bedding", AuxCADProject.GetDFNPropertyColorFromID(project, "Bedding"));
        cross.UpdateProperties();
        set.AddDFN(cross);

        if (args.Length > 1)
        {
            var file = args[1];
            var offset = new Vector3D(0, 0, 0);
            IList<Entity> meshes = null;
            IList<DFNImport.DXFDWGLayerData> groups = null;
            bool ok = DFNImport.IsFileType(file, ".obj") ? DFNImport.ImportOBJ(file, offset, out meshes)
                : DFNImport.IsFileType(file, ".stl") ? DFNImport.ImportSTL(file, offset, out meshes)
                : DFNImport.ImportDXFDWG(file, offset, out groups);
            if (!ok)
                Console.WriteLine($"No fractures read from {file}");
            else if (groups != null)
                // One imported model per DXF group: a model exports only its first entity.
                foreach (var g in groups)
                    set.AddDFN(new ImportDFNModel(set, g.Name, g.MeshEntities, g.Blocks, g.NumberOfFractures, joint.ID, g.Colour));
            else
                set.AddDFN(new ImportDFNModel(set, Path.GetFileName(file), meshes, null, meshes.OfType<Mesh>().Sum(m => m.SplitDisjoint().Length),
                    joint.ID, set.DefaultPropertyColor));
        }
        Print(set, project);

        var projectFile = Path.Combine(args[0], "example.prj");
        Console.WriteLine($"Saved: {DFNIO.SaveDFN(new List<ToolData> { set }, projectFile)} ({DFNIO.GetDFNToolDataFileLocation(projectFile)})");
        var loadedProject = new Project();
        DFNIO.LoadDFNIntoProject(loadedProject, projectFile);
        Console.WriteLine("Loaded:");
        foreach (var loaded in loadedProject.Tools.OfType<DFNSetModel>())
            Print(loaded, loadedProject);
        return 0;
    }
}
