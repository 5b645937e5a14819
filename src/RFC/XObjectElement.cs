using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using devDept.Geometry;

namespace RFC
{
    /// <summary>
    /// One XML element: named values (Item elements) and child objects (Object elements).
    /// </summary>
    public class XObjectElement
    {
        private const string _ObjectTag = "Object";
        private const string _ItemTag = "Item";

        private readonly Dictionary<string, XElement> _Items = new Dictionary<string, XElement>();

        public XObjectElement(string name, Type type)
            : this(new XElement(_ObjectTag, new XAttribute("Name", name), new XAttribute("Type", type.ToString())))
        {
            ValueType = type.ToString();
        }

        private XObjectElement(XElement element)
        {
            Element = element;
            Element.AddAnnotation(this);
            foreach (var item in Element.Elements(_ItemTag))
                _Items[(string)item.Attribute("Key")] = item;
        }

        internal XElement Element { get; private set; }

        internal static XObjectElement Wrap(XElement element)
        {
            return element.Annotation<XObjectElement>() ?? new XObjectElement(element);
        }

        public string ValueType
        {
            get { return (string)Element.Attribute("ValueType"); }
            set { Element.SetAttributeValue("ValueType", value); }
        }

        /// <summary>
        /// Where the element already holds a value under name, returns it as T; otherwise stores
        /// value under name and returns it. One call so writes on a new element and reads, with a
        /// default, on a loaded one.
        /// </summary>
        public T Item<T>(string name, T value)
        {
            if (_Items.TryGetValue(name, out var stored))
            {
                if ((bool?)stored.Attribute("Null") == true)
                    return default(T);
                return (T)Parse(stored.Value, typeof(T));
            }

            var item = new XElement(_ItemTag, new XAttribute("Key", name));
            if (value == null)
                item.SetAttributeValue("Null", true);
            else
                item.Value = Format(value);
            Element.Add(item);
            _Items[name] = item;
            return value;
        }

        public void Add(XObjectElement child)
        {
            Element.Add(child.Element);
        }

        public IEnumerable<XObjectElement> ObjectElements()
        {
            return Element.Elements(_ObjectTag).Select(Wrap).ToList();
        }

        /// <summary>The first child object of that name, or null.</summary>
        public XObjectElement ObjectElement(string name)
        {
            var e = Element.Elements(_ObjectTag).FirstOrDefault(x => (string)x.Attribute("Name") == name);
            return e == null ? null : Wrap(e);
        }

        private static string Format(object value)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (value)
            {
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case byte b: return b.ToString(inv);
                case int i: return i.ToString(inv);
                case double d: return d.ToString("R", inv);
                case Enum e: return FileLabelOf(e);
                case Vector3D v: return Format(v.X) + " " + Format(v.Y) + " " + Format(v.Z);
            }
            throw new NotSupportedException("XObjectElement cannot store a " + value.GetType());
        }

        private static object Parse(string s, Type t)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(byte)) return byte.Parse(s, inv);
            if (t == typeof(int)) return int.Parse(s, inv);
            if (t == typeof(double)) return double.Parse(s, inv);
            if (t.IsEnum) return EnumFromFileLabel(t, s);
            if (t == typeof(Vector3D))
            {
                var c = s.Split(' ').Select(x => double.Parse(x, inv)).ToArray();
                return new Vector3D(c);
            }
            throw new NotSupportedException("XObjectElement cannot read a " + t);
        }

        private static string FileLabelOf(Enum e)
        {
            var field = e.GetType().GetField(e.ToString());
            var attr = field?.GetCustomAttribute<DescriptionWithFileLabelAttribute>();
            return attr != null ? attr.FileLabel : e.ToString();
        }

        private static object EnumFromFileLabel(Type t, string label)
        {
            foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var attr = field.GetCustomAttribute<DescriptionWithFileLabelAttribute>();
                if ((attr != null ? attr.FileLabel : field.Name) == label)
                    return field.GetValue(null);
            }
            return Enum.Parse(t, label);
        }
    }
}
