/*
 * Saves and loads DFN sets for a project as two files placed beside the project file: an XML
 * tool-data file and a compressed binary Eyeshot entity file. On save, each ToolData is serialised
 * into one shared XDocumentWithMetadata, then every Entity found in that document's ArbitraryData
 * under a key containing "<!DFN>" is written to the entity file. On load, the entity file is read
 * first to refill ArbitraryData, then the XML is parsed, DFNSetModel objects are rebuilt from it
 * and each is added to the project.
 */
using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Serialization;
using devDept.Geometry;
using devDept.Eyeshot.Translators;
using RFC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tooler;

namespace DFN3DModel
{
    public class DFNIO
    {
        public const string RS3_DFN_TOOLDATA_EXTENSION = "rs3_data_dfn";
        public const string RS3_DFN_ENTITIES_EXTENSION = "rs3_ents_dfn";

        /// <summary>
        /// Path.ChangeExtension replaces the project file's extension, so "proj.rs3" becomes
        /// "proj.rs3_ents_dfn"; the tool-data path below is derived the same way.
        /// </summary>
        public static string GetDFNEntityFileLocation(string projectFileLocation)
        {
            return Path.ChangeExtension(projectFileLocation, DFNIO.RS3_DFN_ENTITIES_EXTENSION);
        }

        public static string GetDFNToolDataFileLocation(string projectFileLocation)
        {
            return Path.ChangeExtension(projectFileLocation, DFNIO.RS3_DFN_TOOLDATA_EXTENSION);
        }

        /// <summary>
        /// Returns false when the target directory does not exist; otherwise the file is written
        /// even with no entities, and the result is true only if at least one entity was collected.
        /// </summary>
        private static bool SaveEntities(XDocumentWithMetadata xDoc, string file_name)
        {
            var m = new Model();
            m.Unlock("YOUR-EYESHOT-LICENSE-KEY");

            if (!Directory.Exists(Path.GetDirectoryName(file_name)))
            {
                return false;
            }
            
            var ents = new List<Entity>();

            foreach (var kp in xDoc.ArbitraryData)
            {
                // Only Entity values whose key contains the marker are saved; the key is stored in
                // MaterialName because LoadEntities reads that field back as the ArbitraryData
                // key.
                if (kp.Key.Contains("<!DFN>") && kp.Value is Entity)
                {
                    var ent = kp.Value as Entity;
                    ent.MaterialName = kp.Key;
                    ents.Add(ent);
                }
            }

            var wf = new WriteFile(new WriteFileParams(ents, null, null, null, null, null, contentType.Binary_OneFilePerBlock, serializationType.Compressed, linearUnitsType.Meters, false), file_name);
            wf.DoWork();
            
            return ents.Count > 0;
        }

        /// <summary>
        /// A missing entity file is not an error: ArbitraryData is left untouched and loading goes
        /// on with the XML alone.
        /// </summary>
        private static void LoadEntities(XDocumentWithMetadata xDoc, string dfn_file_loc)
        {
            if (!File.Exists(dfn_file_loc))
            {
                return;
            }

            var m = new Model();
            m.Unlock("YOUR-EYESHOT-LICENSE-KEY");

            ReadFile r = new ReadFile(dfn_file_loc, false, contentType.Binary_OneFilePerBlock);
            r.DoWork();

            foreach (var e in r.Entities)
            {
                // MaterialName carries the key written by SaveEntities; it is cleared afterwards
                // so the key does not stay on the entity as its material.
                xDoc.ArbitraryData[e.MaterialName] = e;
                e.MaterialName = "";
            }
        }

        /// <summary>
        /// Appends one ToolData element per tool; ValueType holds the tool's FileLabel, or its full
        /// type name when the label is null or empty, and LoadToolData later matches on this text.
        /// </summary>
        private static XObjectElement PrepareToolLibrary(XObjectElement xToolLibrary, IList<ToolData> toolLibrary, XDocumentWithMetadata xDoc)
        {

            foreach (var tool in toolLibrary)
            {
                var xTool = new XObjectElement("ToolData", tool.GetType());
                if (string.IsNullOrEmpty(tool.FileLabel))
                {
                    xTool.ValueType = tool.GetType().ToString();
                }
                else
                {
                    xTool.ValueType = tool.FileLabel;
                }
                xToolLibrary.Add(tool.toXML(xTool, xDoc));
            }

            return xToolLibrary;
        }

        private static List<ToolData> LoadToolData(XObjectElement xToolLibrary, ICAD3DStagedProject project, XDocumentWithMetadata xDoc)
        {
            var t_list = new List<ToolData>();

            // Only elements whose ValueType contains "DFNSetModel" are rebuilt; any other element
            // is skipped without error.
            foreach (var xTool in xToolLibrary.ObjectElements())
            {
                ToolData t = null;
                
                if (xTool.ValueType.Contains("DFNSetModel"))
                {
                    // The constructor arguments only give a starting object; fromXML then reads
                    // the element's data into it.
                    t = new DFNSetModel("", "", System.Drawing.Color.Red, new Point3D(0.0, 0.0, 0.0), new Point3D(10, 10, 10));
                }
                
                if (t != null)
                {
                    t.fromXML(xTool, xDoc);
                    t_list.Add(t);
                }
            }

            return t_list;
        }

        private static List<ToolData> LoadDFN(ICAD3DStagedProject project, string root_location, string zip_ents = "", string zip_props = "")
        {
            var t_list = new List<ToolData>();
            string dfn_ents_loc = GetDFNEntityFileLocation(root_location);
            string dfn_props_loc = GetDFNToolDataFileLocation(root_location);
            // A non-empty zip path replaces the path derived from root_location; an empty one
            // keeps the derived path.
            dfn_ents_loc = zip_ents == "" ? dfn_ents_loc : zip_ents;
            dfn_props_loc = zip_props == "" ? dfn_props_loc : zip_props;

            var xDoc = new XDocumentWithMetadata();
            // Entities are loaded before the XML so they are already in xDoc.ArbitraryData when
            // fromXML reads each tool from the same xDoc.
            LoadEntities(xDoc, dfn_ents_loc);

            if (!File.Exists(dfn_props_loc))
            {
                return t_list;
            }

            string error_msg;
            XObjectElement xToolLibrary = xDoc.Load(dfn_props_loc, out error_msg);

            // A missing props file or a failed parse both yield an empty list; error_msg is not
            // passed on.
            if (xToolLibrary == null)
            {
                return t_list;
            }

            t_list = LoadToolData(xToolLibrary, project, xDoc);

            return t_list;
        }

        public static void LoadDFNIntoProject(ICAD3DStagedProject project, string root_location, string zip_ents = "", string zip_props = "")
        {
            var t_list = LoadDFN(project, root_location, zip_ents, zip_props);

            foreach (var t in t_list)
            {
                project.AddToolData(t);
            }
        }

        public static bool SaveDFN(List<ToolData> dfnsets, string root_location)
        {
            var xDoc = new XDocumentWithMetadata();
            xDoc.Metadata.Add("DFN_DATA_LIBRARY", "1.0.0");

            var xToolLibrary = new XObjectElement("DFNLibrary", typeof(List<DFNSetModel>));

            // This must run before SaveEntities, because the entity save reads xDoc.ArbitraryData
            // after the tools' toXML calls have been made with the same xDoc.
            PrepareToolLibrary(xToolLibrary, dfnsets, xDoc);
            string dfn_props_loc = GetDFNToolDataFileLocation(root_location);
            string dfn_ents_loc = GetDFNEntityFileLocation(root_location);

            // Creating and closing the file first leaves an empty file at the path before
            // xDoc.Save writes to it.
            var stream = Alphaleonis.Win32.Filesystem.File.Create(dfn_props_loc);
            stream.Close();

            string error_msg;
            var r1 = xDoc.Save(dfn_props_loc, xToolLibrary, out error_msg);
            var r2 = SaveEntities(xDoc, dfn_ents_loc);

            // Both saves always run; the result is true only if the XML save succeeded and at
            // least one entity was written.
            return r1 && r2;
        }
    }
}
