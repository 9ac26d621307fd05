// Stand-in for the Dec data library: decs, their typed databases, and the XML parser the host runs.
// Format: <Decs><TypeName decName="..."><field>value</field>...</TypeName></Decs>; lists as <li>, nested
// objects as child elements, dec-typed fields by the other dec's name. PostLoad runs on each dec at Finish.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    public class Dec
    {
        public string DecName;
        public virtual void PostLoad(Action<string> reporter) { }
        public override string ToString() => DecName;
    }

    public static class Database<T> where T : Dec
    {
        internal static readonly List<T> Items = new List<T>();
        public static IEnumerable<T> List => Items;
        public static T Get(string decName) => Items.FirstOrDefault(d => d.DecName == decName);
    }

    public static class Database
    {
        static readonly List<IList> Lists = new List<IList>();

        internal static void Register(Dec dec)
        {
            var items = (IList)typeof(Database<>).MakeGenericType(dec.GetType()).GetField("Items", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (!Lists.Contains(items)) Lists.Add(items);
            items.Add(dec);
        }

        public static void Clear() { foreach (var l in Lists) l.Clear(); }
    }

    public sealed class Parser
    {
        readonly List<Dec> _decs = new List<Dec>();
        readonly List<(object obj, FieldInfo field, string name)> _refs = new List<(object, FieldInfo, string)>();
        readonly Action<string> _report = e => Console.WriteLine("[Dec] " + e);

        public void AddDirectory(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) AddFile(f);
        }

        public void AddFile(string path) => AddString(File.ReadAllText(path), path);

        public void AddString(string xml, string source = "string")
        {
            foreach (var el in XDocument.Parse(xml).Root.Elements())
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
                    .FirstOrDefault(t => t.Name == el.Name.LocalName && typeof(Dec).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null) { _report($"{source}: no dec type {el.Name.LocalName}"); continue; }
                var dec = (Dec)Activator.CreateInstance(type);
                dec.DecName = (string)el.Attribute("decName");
                Fill(dec, el, source);
                _decs.Add(dec);
            }
        }

        /// <summary>Resolves dec references, registers every dec, then runs each PostLoad.</summary>
        public void Finish()
        {
            foreach (var (obj, field, name) in _refs)
            {
                var target = _decs.FirstOrDefault(d => d.DecName == name && field.FieldType.IsInstanceOfType(d));
                if (target == null) _report($"{obj}.{field.Name}: no {field.FieldType.Name} named {name}");
                else field.SetValue(obj, target);
            }
            foreach (var d in _decs) Database.Register(d);
            foreach (var d in _decs) d.PostLoad(e => _report($"{d.DecName}: {e}"));
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        void Fill(object obj, XElement el, string source)
        {
            foreach (var child in el.Elements())
            {
                var field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field == null) { _report($"{source}: {obj.GetType().Name} has no field {child.Name.LocalName}"); continue; }
                if (typeof(Dec).IsAssignableFrom(field.FieldType)) { _refs.Add((obj, field, child.Value.Trim())); continue; }
                field.SetValue(obj, Value(field.FieldType, child, source));
            }
        }

        object Value(Type type, XElement el, string source)
        {
            if (type == typeof(string)) return el.Value.Trim();
            if (type.IsEnum) return Enum.Parse(type, el.Value.Trim());
            if (type.IsPrimitive) return Convert.ChangeType(el.Value.Trim(), type, CultureInfo.InvariantCulture);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in el.Elements("li")) list.Add(Value(type.GetGenericArguments()[0], li, source));
                return list;
            }
            var obj = Activator.CreateInstance(type);
            Fill(obj, el, source);
            return obj;
        }
    }
}
