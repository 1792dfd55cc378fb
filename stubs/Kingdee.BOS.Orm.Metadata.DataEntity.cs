// Stand-in for the host platform's ORM metadata (Kingdee.BOS.Orm.Metadata.DataEntity): a named type
// with named properties and a primary key. Not the host's code; it only lets the library run here.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    [Serializable]
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public string Name { get; private set; }
        public DynamicPropertyCollection Properties { get; private set; }
        public DynamicProperty PrimaryKey { get; private set; }

        /// <summary>A plain value property; the primary key when isPrimaryKey.</summary>
        public DynamicProperty RegisterSimpleProperty(string name, Type type, bool isPrimaryKey = false)
        {
            var property = Properties.Add(new SimpleProperty(name, type));
            if (isPrimaryKey) PrimaryKey = property;
            return property;
        }

        /// <summary>A property that holds one object of another type (base data).</summary>
        public DynamicProperty RegisterComplexProperty(string name, DynamicObjectType itemType)
        {
            return Properties.Add(new DynamicProperty(name, typeof(DynamicObject), itemType));
        }

        /// <summary>A property that holds rows of another type (entries).</summary>
        public DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            return Properties.Add(new DynamicProperty(name, typeof(DynamicObjectCollection), itemType));
        }

        public override string ToString() => Name;
    }

    [Serializable]
    public class DynamicPropertyCollection : IEnumerable<DynamicProperty>
    {
        private readonly List<DynamicProperty> _list = new List<DynamicProperty>();
        private readonly Dictionary<string, DynamicProperty> _byName = new Dictionary<string, DynamicProperty>(StringComparer.OrdinalIgnoreCase);

        internal DynamicProperty Add(DynamicProperty property)
        {
            if (_byName.TryGetValue(property.Name, out var old))
            {
                return old;
            }
            property.Ordinal = _list.Count;
            _list.Add(property);
            _byName[property.Name] = property;
            return property;
        }

        public int Count => _list.Count;
        public bool ContainsKey(string name) => name != null && _byName.ContainsKey(name);
        public bool TryGetValue(string name, out DynamicProperty property)
        {
            property = null;
            return name != null && _byName.TryGetValue(name, out property);
        }
        public DynamicProperty this[string name] => _byName[name];
        public DynamicProperty this[int index] => _list[index];
        public IEnumerator<DynamicProperty> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    [Serializable]
    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType, DynamicObjectType itemType = null)
        {
            Name = name;
            PropertyType = propertyType;
            ItemType = itemType;
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        /// <summary>The type of the object or rows a complex or collection property holds.</summary>
        public DynamicObjectType ItemType { get; private set; }
        public int Ordinal { get; internal set; }

        public object GetValue(DynamicObject obj) => obj[this];
        public object GetValueFast(DynamicObject obj) => obj[this];
        public void SetValueFast(DynamicObject obj, object value) => obj[this] = value;
    }

    [Serializable]
    public class SimpleProperty : DynamicProperty, ISimpleProperty
    {
        public SimpleProperty(string name, Type propertyType) : base(name, propertyType)
        {
        }
    }

    public interface ISimpleProperty
    {
    }
}
