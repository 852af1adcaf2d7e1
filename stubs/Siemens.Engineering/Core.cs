// Stand-in for the host's API (Siemens.Engineering): not the host itself. Only the members that
// the library calls, doing plain work in memory; objects are kept as a tree and written to and
// read from plain XML files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public class EngineeringException : Exception
    {
        public EngineeringException(string message) : base(message) { }
    }

    public class NonRecoverableException : Exception
    {
        public NonRecoverableException(string message) : base(message) { }
    }

    public interface IEngineeringObject
    {
        IEngineeringObject Parent { get; }
        object GetAttribute(string name);
        void SetAttribute(string name, object value);
        IList<EngineeringAttributeInfo> GetAttributeInfos();
    }

    public interface IEngineeringInstance : IEngineeringObject { }

    public interface IEngineeringService { }

    /// <summary>
    /// Siemens.Engineering describes access to an attribute through an access mode and lists its
    /// supported types. This stub gives only a name and an IsReadOnly flag.
    /// </summary>
    public sealed class EngineeringAttributeInfo
    {
        internal EngineeringAttributeInfo(string name, bool readOnly) { Name = name; IsReadOnly = readOnly; }
        public string Name { get; }
        public bool IsReadOnly { get; }
    }

    /// <summary>
    /// ExportOptions is a flags enum in Siemens.Engineering, so WithDefaults | WithReadOnly exports
    /// both kinds of attribute. AttributesFor in this stub tests for WithReadOnly by equality, so
    /// that combination leaves the read-only attributes out. WithReadOnly alone also writes
    /// attributes that still hold their default values.
    /// </summary>
    public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

    [Flags]
    public enum ImportOptions { None = 0, Override = 1 }

    public enum DocumentInfoOptions { None = 0 }

    /// <summary>Base of every object of the tree: named attributes, an owner and its services.</summary>
    public abstract class EngineeringObject : IEngineeringInstance
    {
        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _defaults = new Dictionary<string, object>();
        private readonly HashSet<string> _readOnly = new HashSet<string>();

        internal EngineeringObject Owner;
        internal IComposition Composition;

        protected EngineeringObject() => Define("Name", "");

        public IEngineeringObject Parent => Owner;

        public string Name
        {
            get => Get<string>("Name");
            set => Set("Name", value);
        }

        protected void Define(string name, object value, bool readOnly = false)
        {
            _attributes[name] = _defaults[name] = value;
            if (readOnly) _readOnly.Add(name);
        }

        internal T Get<T>(string name) => _attributes.TryGetValue(name, out var v) && v is T value ? value : default;

        internal bool Has(string name) => _attributes.ContainsKey(name);

        internal void Set(string name, object value)
        {
            _attributes[name] = value;
            Touch();
        }

        internal void Mark(string name, object value) => _attributes[name] = value;

        internal void Touch()
        {
            for (var o = this; o != null; o = o.Owner)
            {
                if (o.IsCompiled) o._attributes["IsConsistent"] = false;
                o.OnChanged();
            }
        }

        private bool IsCompiled => _defaults.ContainsKey("IsConsistent");

        protected virtual void OnChanged() { }

        public object GetAttribute(string name)
        {
            if (!_attributes.TryGetValue(name, out var value))
                throw new EngineeringException($"The attribute '{name}' is not supported by {GetType().Name} '{Name}'.");
            return value;
        }

        public virtual void SetAttribute(string name, object value)
        {
            if (!_attributes.TryGetValue(name, out var current))
                throw new EngineeringException($"The attribute '{name}' is not supported by {GetType().Name} '{Name}'.");
            if (_readOnly.Contains(name))
                throw new EngineeringException($"The attribute '{name}' is read-only.");
            // Siemens.Engineering expects a value of the attribute's own type. This stub converts
            // other values through Store.Convert, so the text "true" given for a bool attribute is
            // stored as the bool true.
            Set(name, Store.Convert(value, current?.GetType() ?? _defaults[name]?.GetType()));
        }

        public IList<EngineeringAttributeInfo> GetAttributeInfos() =>
            _attributes.Keys.Select(k => new EngineeringAttributeInfo(k, _readOnly.Contains(k))).ToList();

        internal IEnumerable<KeyValuePair<string, object>> AttributesFor(ExportOptions options) =>
            _attributes.Where(a => a.Value != null && (options != ExportOptions.None || !Equals(a.Value, _defaults.GetValueOrDefault(a.Key)) || a.Key == "Name")
                                   && (options == ExportOptions.WithReadOnly || !_readOnly.Contains(a.Key)));

        internal void Load(string name, string text)
        {
            var type = _attributes.TryGetValue(name, out var current) && current != null ? current.GetType() : _defaults.GetValueOrDefault(name)?.GetType();
            _attributes[name] = type == null ? Store.Guess(text) : Store.Convert(text, type);
        }

        public T GetService<T>() where T : class, IEngineeringService => Services().OfType<T>().FirstOrDefault();

        internal virtual IEnumerable<object> Services() => Enumerable.Empty<object>();

        public virtual void Delete()
        {
            if (Composition == null) throw new EngineeringException($"{GetType().Name} '{Name}' cannot be deleted.");
            var owner = Owner;
            Composition.Remove(this);
            owner?.Touch();
        }

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new EngineeringException($"The file '{path.FullName}' already exists.");
            path.Directory?.Create();
            // Siemens.Engineering writes a SimaticML document. This stub writes its own XML
            // instead: one element per object, named after its class, with its attributes as XML
            // attributes and its compositions as child elements.
            Store.ToXml(this, exportOptions).Save(path.FullName);
        }

        public void ShowInEditor() => Root<TiaPortal>()?.Show($"editor of {GetType().Name} '{Name}'");

        internal T Root<T>() where T : class
        {
            for (IEngineeringObject o = this; o != null; o = o.Parent)
                if (o is T t) return t;
            return null;
        }

        internal IEnumerable<EngineeringObject> Descendants() =>
            Store.Children(this).SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    internal interface IComposition
    {
        void Remove(EngineeringObject item);
        void Add(EngineeringObject item);
        void Clear();
        IEnumerable<EngineeringObject> Items { get; }
        EngineeringObject Owner { get; }
    }

    public abstract class Composition<T> : IEnumerable<T>, IComposition where T : EngineeringObject
    {
        internal readonly List<T> List = new List<T>();

        internal Composition(EngineeringObject owner) => Owner = owner;

        public EngineeringObject Owner { get; }

        public IEngineeringObject Parent => Owner;

        public int Count => List.Count;

        public T this[int index] => List[index];

        public T Find(string name) => List.FirstOrDefault(i => i.Name == name);

        public IEnumerator<T> GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        IEnumerable<EngineeringObject> IComposition.Items => List;

        void IComposition.Add(EngineeringObject item) => Add((T)item);

        void IComposition.Clear() => List.Clear();

        public void Remove(EngineeringObject item) => List.Remove((T)item);

        internal T Add(T item)
        {
            item.Owner = Owner;
            item.Composition = this;
            List.Add(item);
            Owner.Touch();
            return item;
        }

        internal TItem CreateNamed<TItem>(string name) where TItem : T, new()
        {
            if (string.IsNullOrWhiteSpace(name)) throw new EngineeringException("A name is required.");
            if (Find(name) != null) throw new EngineeringException($"An object with the name '{name}' already exists.");
            return (TItem)Add(new TItem { Name = name });
        }

        /// <summary>Reads an object written by Export and adds it, replacing one of the same name under Override.</summary>
        internal IList<T> ImportFile(FileInfo path, ImportOptions options, Action<T> check = null)
        {
            if (!path.Exists) throw new EngineeringException($"The file '{path.FullName}' does not exist.");
            XElement element;
            try
            {
                element = XElement.Load(path.FullName);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new EngineeringException($"The file '{path.Name}' cannot be imported: {ex.Message}");
            }
            // Only that stub XML can be imported here, with the object type taken from the root
            // element's name; a SimaticML document gives an unknown-type error.
            if (!(Store.Create(element) is T item))
                throw new EngineeringException($"The file '{path.Name}' does not hold an object of type {typeof(T).Name}.");
            Store.Read(item, element);
            check?.Invoke(item);
            var existing = Find(item.Name);
            if (existing != null)
            {
                if (!options.HasFlag(ImportOptions.Override)) throw new EngineeringException($"An object with the name '{item.Name}' already exists.");
                List.Remove(existing);
            }
            Add(item);
            return new List<T> { item };
        }
    }

    /// <summary>Writes objects to XML and reads them back; types are found by their names.</summary>
    internal static class Store
    {
        private static readonly Dictionary<string, Type> Types = typeof(Store).Assembly.GetTypes()
            .Where(t => typeof(EngineeringObject).IsAssignableFrom(t) && !t.IsAbstract)
            .ToDictionary(t => t.Name);

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static IEnumerable<PropertyInfo> Parts(Type type) =>
            type.GetProperties(Flags).Where(p => p.GetIndexParameters().Length == 0 && p.Name != "Parent" && p.Name != "Owner"
                && (typeof(EngineeringObject).IsAssignableFrom(p.PropertyType) || typeof(IComposition).IsAssignableFrom(p.PropertyType)));

        internal static IEnumerable<EngineeringObject> Children(EngineeringObject obj)
        {
            foreach (var part in Parts(obj.GetType()))
            {
                var value = part.GetValue(obj);
                if (value is IComposition c && c.Owner == obj)
                    foreach (var item in c.Items) yield return item;
                else if (value is EngineeringObject child && child.Owner == obj)
                    yield return child;
            }
        }

        internal static XElement ToXml(EngineeringObject obj, ExportOptions options = ExportOptions.WithReadOnly)
        {
            var element = new XElement(obj.GetType().Name,
                obj.AttributesFor(options).Select(a => new XAttribute(a.Key, Format(a.Value))));
            foreach (var part in Parts(obj.GetType()))
            {
                var value = part.GetValue(obj);
                if (value is IComposition c && c.Owner == obj && c.Items.Any())
                    element.Add(new XElement(part.Name, c.Items.Select(i => ToXml(i, options))));
                else if (value is EngineeringObject child && child.Owner == obj)
                    element.Add(ToXml(child, options));
            }
            return element;
        }

        internal static EngineeringObject Create(XElement element) =>
            Types.TryGetValue(element.Name.LocalName, out var type)
                ? (EngineeringObject)Activator.CreateInstance(type, true)
                : throw new EngineeringException($"Unknown object type '{element.Name.LocalName}'.");

        internal static void Read(EngineeringObject obj, XElement element)
        {
            foreach (var attribute in element.Attributes()) obj.Load(attribute.Name.LocalName, attribute.Value);
            var parts = Parts(obj.GetType()).ToList();
            foreach (var child in element.Elements())
            {
                var part = parts.FirstOrDefault(p => p.Name == child.Name.LocalName && typeof(IComposition).IsAssignableFrom(p.PropertyType));
                if (part != null)
                {
                    var composition = (IComposition)part.GetValue(obj);
                    foreach (var itemElement in child.Elements())
                    {
                        var item = Create(itemElement);
                        composition.Add(item);
                        Read(item, itemElement);
                    }
                    continue;
                }
                var single = parts.FirstOrDefault(p => p.PropertyType.IsAssignableFrom(Types.GetValueOrDefault(child.Name.LocalName) ?? typeof(void)))
                    ?? throw new EngineeringException($"{obj.GetType().Name} cannot hold '{child.Name.LocalName}'.");
                if (!(single.GetValue(obj) is EngineeringObject target) || target.GetType().Name != child.Name.LocalName)
                {
                    target = Create(child);
                    target.Owner = obj;
                    single.SetValue(obj, target);
                }
                Read(target, child);
            }
        }

        /// <summary>Replaces the content of an object by what the element holds.</summary>
        internal static void Reload(EngineeringObject obj, XElement element)
        {
            foreach (var part in Parts(obj.GetType()))
            {
                var value = part.GetValue(obj);
                if (value is IComposition c && c.Owner == obj) c.Clear();
                else if (value is EngineeringObject child && child.Owner == obj) Reload(child, new XElement(child.GetType().Name));
            }
            Read(obj, element);
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Guess(string text) =>
            bool.TryParse(text, out var b) ? b : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (object)text;

        internal static object Convert(object value, Type type)
        {
            if (value == null || type == null || type.IsInstanceOfType(value)) return value;
            try
            {
                var text = value as string ?? Format(value);
                if (type.IsEnum) return Enum.Parse(type, text, true);
                if (type == typeof(Guid)) return Guid.Parse(text);
                if (type == typeof(Version)) return Version.Parse(text.TrimStart('V', 'v'));
                if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                throw new EngineeringException($"The value '{value}' does not fit the type {type.Name}.");
            }
        }
    }
}
