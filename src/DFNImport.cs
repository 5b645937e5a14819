/*
 * Reads fracture geometry from DXF/DWG, OBJ and STL files and turns it into plain, unwelded
 * Eyeshot meshes shifted by a caller-given offset. OBJ and STL imports merge everything in the
 * file into a single mesh named after the file. DXF/DWG import instead groups entities by layer
 * and resolved colour, builds one mesh per group and keeps any block references found, and reports
 * each group as a DXFDWGLayerData with a unique name and a count of disconnected mesh pieces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using devDept.Graphics;
using devDept.Serialization;
using devDept.Eyeshot.Translators;
using RFC;
using Tooler;

namespace DFN3DModel
{
    public class DFNImport
    {
        #region Private Methods
        #endregion

        #region Public Methods

        /// <summary>
        /// The comparison is exact and case-sensitive, and Path.GetExtension includes the leading
        /// dot, so file_extension must be given as ".dxf", not "dxf"; a path that makes
        /// GetExtension throw returns false.
        /// </summary>
        public static bool IsFileType(string filename, string file_extension)
        {
            try
            {
                return Path.GetExtension(filename) == file_extension;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Result of one DXF/DWG group: Name begins as the layer-plus-colour key and is replaced by
        /// the unique layer name once a mesh is built.
        /// </summary>
        public class DXFDWGLayerData
        {
            public string Name { get; set; }
            public System.Drawing.Color Colour { get; set; }
            public IList<Entity> MeshEntities { get; set; } = new List<Entity>();
            public IDictionary<Block, BlockReference> Blocks { get; set; } = new Dictionary<Block, BlockReference>();
            public int NumberOfFractures { get; set; }

            public DXFDWGLayerData(string nm)
            {
                this.Name = nm;
            }
        }
        
        /// <summary>
        /// lyr_dfn stays an empty list unless this returns true, which needs entities in the file
        /// and, for every group, either a mesh with triangles or at least one recorded block.
        /// </summary>
        public static bool ImportDXFDWG(string filename, Vector3D offset, out IList<DXFDWGLayerData> lyr_dfn)
        {
            var p_reader = new ReadAutodesk(filename, null, false, ReadAutodesk.hatchImportType.Detailed);
            p_reader.DoWork();
            lyr_dfn = new List<DXFDWGLayerData>();

            if (!p_reader.Entities.Any())
            {
                return false;
            }

            var dict = new Dictionary<string, DXFDWGLayerData>();
            var entitydict = new Dictionary<string, List<Entity>>();

            // ToDictionary throws if two materials or two layers share a name.
            var materials = p_reader.Materials.ToDictionary(m => m.Name);
            var layers = p_reader.Layers.ToDictionary(m => m.Name);


            foreach (var e in p_reader.Entities)
            {
                var br = e as BlockReference;

                // References to the bounding-box block are dropped before grouping, so they add
                // neither a group nor a block.
                if (br != null && string.Equals(br.BlockName, DFNSetModel.BoundingBoxBlockName))
                {
                    continue;
                }

                // A material named like the entity's layer takes priority and sets the entity
                // colour to that material's ambient colour; the layer colour is used only when no
                // such material exists and the entity takes its colour from its layer.
                if (materials.ContainsKey(e.LayerName)) // This is the legacy reading which we keep to maintain preexisting functionality - layer list for DFN files was actually handled as a list of materials from the original DXF
                {
                    e.ColorMethod = colorMethodType.byEntity;
                    e.Color = p_reader.Materials[e.LayerName].Ambient;
                }
                else if (layers.ContainsKey(e.LayerName) && e.ColorMethod == colorMethodType.byLayer) // Converting to the actual layer reading used in DXFDWG files - If the fracture entity is on a labelled layer then we use that for classification instead
                {
                    e.ColorMethod = colorMethodType.byEntity;
                    e.Color = p_reader.Layers[e.LayerName].Color;
                }
                // The key is the layer name followed by the colour name, so one layer drawn in two
                // colours gives two separate groups.
                string key = e.LayerName + e.Color.Name;

                if (!entitydict.ContainsKey(key))
                {
                    entitydict[key] = new List<Entity>();
                }
                entitydict[key].Add(e);

                if (!dict.ContainsKey(key))
                {
                    dict[key] = new DXFDWGLayerData(key);
                }
                dict[key].Colour = e.Color;
                
                // Block references whose block is missing from the reader's block table are still
                // grouped but not recorded in Blocks.
                if (br != null && p_reader.Blocks.Contains(br.BlockName))
                {
                    var block = p_reader.Blocks[br.BlockName];
                    dict[key].Blocks[block] = br;
                }
            }

            var n = new NameUtility();

            foreach (var ed in entitydict)
            {
                var layer_nm = ed.Key;
                // All entities of a group are merged into one unwelded plain mesh; a group with no
                // triangles gets no mesh and keeps its key as Name.
                var mesh = ed.Value.ToUnWeldMesh(Mesh.natureType.Plain);

                if (mesh.Triangles != null && mesh.Triangles.Any())
                {
                    // Drops the last eight characters of the key before making it unique; for
                    // example key "Joints" + "ff0000ff" gives prefix "Joints".
                    var prefix = layer_nm.Substring(0, layer_nm.Length-8);
                    var newprefix = n.TryGetUniqueName(prefix);
                    var unq_nm = n.AddOrMakeUniqueName(prefix, newprefix);
                    mesh.LayerName = unq_nm;

                    mesh.Translate(offset);
                    dict[layer_nm].MeshEntities.Add(mesh);
                    dict[layer_nm].Name = unq_nm;
                    // The fracture count is the number of disconnected pieces SplitDisjoint finds
                    // in the merged mesh, added to the group's running total.
                    var num_fractures = mesh.SplitDisjoint().Count();

                    if (dict.ContainsKey(layer_nm))
                    {
                        dict[layer_nm].NumberOfFractures += num_fractures;
                    }
                    else
                    {
                        dict[layer_nm].NumberOfFractures = num_fractures;
                    }
                }
            }

            // If any group ends with neither a mesh nor a block, the whole import fails and none
            // of the groups is returned.
            if (dict.All(lm => lm.Value.MeshEntities.Any() || lm.Value.Blocks.Any()))
            {
                lyr_dfn = dict.Values.ToList();
                return true;
            }

            return false;
        }


        public static bool ImportOBJ(string filename, Vector3D offset, out IList<Entity> dfns)
        {
            dfns = new List<Entity>();
            var p_reader = new ReadOBJ(filename);
            p_reader.DoWork();

            if (!p_reader.Entities.Any())
            {
                return false;
            }

            List<Entity> ents = new List<Entity>(p_reader.Entities.Count());
            
            foreach (var e in p_reader.Entities)
            {
                // Meshes are passed through Aux.ToPlainMesh before merging; other entities are
                // added unchanged and left to ToUnWeldMesh.
                var m = e as Mesh;
                if (m != null)
                {
                    Mesh new_mesh = Aux.ToPlainMesh(m); 
                    ents.Add(new_mesh);
                }
                else
                {
                    ents.Add(e);
                }
            }

            var mesh = ents.ToUnWeldMesh(Mesh.natureType.Plain);

            // Fails when merging gives no mesh or a mesh without triangles.
            if (mesh == null || !mesh.Triangles.Any())
            {
                return false;
            }
            
            // The layer name is the file name with its extension, e.g. "rock.obj", and the mesh is
            // shifted by offset only after naming.
            mesh.LayerName = Path.GetFileName(filename);
            mesh.Translate(offset);
            dfns.Add(mesh);

            // dfns holds the mesh at this point, so this returns true.
            return dfns.Any();
        }

        public static bool ImportSTL(string filename, Vector3D offset, out IList<Entity> dfns)
        {
            dfns = new List<Entity>();
            var p_reader = new ReadSTL(filename);
            p_reader.DoWork();

            if (!p_reader.Entities.Any())
            {
                return false;
            }

            List<Entity> ents = new List<Entity>(p_reader.Entities.Count());

            foreach (var e in p_reader.Entities)
            {
                var m = e as Mesh;
                if (m != null)
                {
                    Mesh new_mesh = Aux.ToPlainMesh(m);
                    ents.Add(new_mesh);
                }
                else
                {
                    ents.Add(e);
                }
            }

            // Same conversion and merge as ImportOBJ: the file's meshes and other entities become
            // one plain unwelded mesh named after the file and shifted by offset.
            var mesh = ents.ToUnWeldMesh(Mesh.natureType.Plain);

            if (mesh == null || !mesh.Triangles.Any())
            {
                return false;
            }
            
            mesh.LayerName = Path.GetFileName(filename);
            mesh.Translate(offset);
            dfns.Add(mesh);

            return dfns.Any();
        }

        #endregion

    }
}
