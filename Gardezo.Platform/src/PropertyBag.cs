using System.Collections;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Gardezo.Platform.Resources;

namespace Gardezo.Platform;

/// <summary>
/// Named values kept as an XML file: one element per key, sub-bags as nested elements, values
/// that have a string converter as text, collections as Item elements, anything else through
/// XmlSerializer. Values read from a file stay XML until a Get names their type.
/// </summary>
public class PropertyBag : INotifyPropertyChanged
{
    private const string RootName = "PropertyBag";
    private const string ItemName = "Item";

    private readonly object m_lock = new object();
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public event PropertyChangedEventHandler PropertyChanged;

    public PropertyBag()
    {
    }

    /// <summary>
    /// A copy of the given bag (an empty bag for null); later changes to either do not reach the
    /// other.
    /// </summary>
    public PropertyBag(PropertyBag defaults)
    {
        if (defaults != null)
            Load(defaults.ToXElement());
    }

    public PropertyBag(string fileName) : this(fileName, null)
    {
    }

    /// <summary>
    /// The values of the file on top of a copy of the defaults; sub-bags are merged key by key.
    /// </summary>
    public PropertyBag(string fileName, PropertyBag defaults)
    {
        var file = XElement.Load(fileName);
        Load(defaults != null ? Merge(defaults.ToXElement(), file) : file);
    }

    public PropertyBag(IResourceProvider resources, string fileName)
    {
        using (var stream = resources.GetStream(fileName))
            Load(XElement.Load(stream));
    }

    public bool Contains(string key)
    {
        lock (m_lock)
            return m_values.ContainsKey(key);
    }

    public void Remove(string key)
    {
        bool removed;
        lock (m_lock)
            removed = m_values.Remove(key);
        if (removed)
            RaisePropertyChanged(key);
    }

    /// <summary>The value, or default(T) when the key is absent.</summary>
    public T Get<T>(string key)
    {
        return Get(key, default(T));
    }

    /// <summary>The value, or defaultValue when the key is absent (the bag is left unchanged).</summary>
    public T Get<T>(string key, T defaultValue)
    {
        lock (m_lock)
            return TryGet(key, out T value) ? value : defaultValue;
    }

    /// <summary>
    /// The value; while the key is absent, the factory's value. A sub-bag made by the factory is
    /// stored (raising no change), so values later set in it are kept; other values are made
    /// afresh on each read.
    /// </summary>
    public T Get<T>(string key, Func<T> createDefault)
    {
        lock (m_lock)
        {
            if (TryGet(key, out T value))
                return value;
            value = createDefault();
            if (value is PropertyBag bag)
            {
                m_values[key] = bag;
                bag.PropertyChanged += OnChildChanged;
            }
            return value;
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (m_lock)
        {
            if (m_values.TryGetValue(key, out var old) && old is PropertyBag oldBag && !ReferenceEquals(old, value))
                oldBag.PropertyChanged -= OnChildChanged;
            m_values[key] = value;
            if (value is PropertyBag bag)
                bag.PropertyChanged += OnChildChanged;
        }
        RaisePropertyChanged(key);
    }

    public void RaisePropertyChanged(string key)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
    }

    public void Write(string fileName)
    {
        ToXElement().Save(fileName);
    }

    public override string ToString()
    {
        return ToXElement().ToString();
    }

    public XElement ToXElement()
    {
        lock (m_lock)
        {
            var e = new XElement(RootName);
            foreach (var kv in m_values)
            {
                var element = kv.Value is XElement x ? new XElement(x) : ToElement(kv.Value);
                element.Name = XmlConvert.EncodeLocalName(kv.Key);
                e.Add(element);
            }
            return e;
        }
    }

    private void Load(XElement root)
    {
        foreach (var e in root.Elements())
            m_values[XmlConvert.DecodeName(e.Name.LocalName)] = e;
    }

    /// <summary>Must be called under the lock.</summary>
    private bool TryGet<T>(string key, out T value)
    {
        if (!m_values.TryGetValue(key, out var stored))
        {
            value = default;
            return false;
        }
        if (stored == null)
        {
            value = default;
            return true;
        }
        if (stored is T t)
        {
            value = t;
            return true;
        }
        // Values are converted through their XML form, so an int stored can be read as double.
        value = (T)FromElement(stored as XElement ?? ToElement(stored), typeof(T));
        if (value is PropertyBag bag)
        {
            // A sub-bag stays live: changes made through it are part of this bag.
            m_values[key] = bag;
            bag.PropertyChanged += OnChildChanged;
        }
        return true;
    }

    private void OnChildChanged(object sender, PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    private static XElement ToElement(object value)
    {
        var e = new XElement(ItemName);
        if (value == null)
            return e;
        if (value is PropertyBag bag)
            e.Add(bag.ToXElement().Elements());
        else if (value is string || HasStringConverter(value.GetType()))
            e.Value = ConvertToString(value);
        else if (value is IEnumerable items && ElementType(value.GetType()) is Type itemType && HasStringConverter(itemType))
            foreach (var item in items)
                e.Add(new XElement(ItemName, ConvertToString(item)));
        else
        {
            var doc = new XDocument();
            using (var writer = doc.CreateWriter())
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            e.Add(doc.Root);
        }
        return e;
    }

    private static object FromElement(XElement e, Type type)
    {
        if (type == typeof(PropertyBag))
        {
            var bag = new PropertyBag();
            bag.Load(e);
            return bag;
        }
        if (type == typeof(string))
            return e.Value;
        if (HasStringConverter(type))
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(e.Value);
        var itemType = ElementType(type);
        if (itemType != null && HasStringConverter(itemType))
        {
            var converter = TypeDescriptor.GetConverter(itemType);
            var items = e.Elements(ItemName).Select(x => itemType == typeof(string) ? x.Value : converter.ConvertFromInvariantString(x.Value)).ToList();
            if (type.IsArray)
            {
                var array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                return array;
            }
            var collection = Activator.CreateInstance(type);
            var add = type.GetMethod("Add", new[] { itemType });
            foreach (var item in items)
                add.Invoke(collection, new[] { item });
            return collection;
        }
        using (var reader = e.Elements().First().CreateReader())
            return new XmlSerializer(type).Deserialize(reader);
    }

    private static string ConvertToString(object value)
    {
        return value as string ?? TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
    }

    private static bool HasStringConverter(Type type)
    {
        if (type == typeof(string))
            return true;
        if (type.IsArray || (typeof(IEnumerable).IsAssignableFrom(type)))
            return false;
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
    }

    /// <summary>The item type of an array or of a collection with a one-argument Add.</summary>
    private static Type ElementType(Type type)
    {
        if (type.IsArray)
            return type.GetElementType();
        if (type.IsGenericType && type.GetGenericArguments().Length == 1 && type.GetMethod("Add", type.GetGenericArguments()) != null)
            return type.GetGenericArguments()[0];
        return null;
    }

    /// <summary>Overlays one bag's XML on another's; elements holding keys (not items) merge by key.</summary>
    private static XElement Merge(XElement defaults, XElement over)
    {
        var result = new XElement(defaults);
        foreach (var e in over.Elements())
        {
            var existing = result.Element(e.Name);
            if (existing != null && IsBag(existing) && IsBag(e))
                existing.ReplaceWith(Merge(existing, e));
            else if (existing != null)
                existing.ReplaceWith(new XElement(e));
            else
                result.Add(new XElement(e));
        }
        return result;
    }

    private static bool IsBag(XElement e)
    {
        return e.HasElements && e.Elements().All(x => x.Name != ItemName) &&
            e.Elements().Select(x => x.Name).Distinct().Count() == e.Elements().Count();
    }
}
