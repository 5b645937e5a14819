using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RFC
{
    /// <summary>
    /// An XML file with string metadata and one root object. ArbitraryData holds objects that ride
    /// beside the XML (entities, written elsewhere) and is not saved with it.
    /// </summary>
    public class XDocumentWithMetadata
    {
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();

        public IDictionary<string, object> ArbitraryData { get; } = new Dictionary<string, object>();

        public bool Save(string path, XObjectElement root, out string error)
        {
            try
            {
                var meta = new XElement("Metadata",
                    Metadata.Select(kv => new XElement("Entry", new XAttribute("Key", kv.Key), new XAttribute("Value", kv.Value ?? ""))));
                var doc = new XDocument(new XElement("XDocumentWithMetadata", meta, root.Element));
                doc.Save(path);
                error = "";
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>The root object, or null and a message where the file can't be read.</summary>
        public XObjectElement Load(string path, out string error)
        {
            try
            {
                var doc = XDocument.Load(path);
                var meta = doc.Root.Element("Metadata");
                if (meta != null)
                    foreach (var e in meta.Elements("Entry"))
                        Metadata[(string)e.Attribute("Key")] = (string)e.Attribute("Value");
                var root = doc.Root.Element("Object");
                if (root == null)
                {
                    error = "The file holds no object.";
                    return null;
                }
                error = "";
                return XObjectElement.Wrap(root);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }
    }
}
