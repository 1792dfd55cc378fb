// Stand-in for the host platform's ORM data objects (Kingdee.BOS.Orm.DataEntity): values of a
// DynamicObjectType read and written by name, index or property. Not the host's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    [Serializable]
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var property in type.Properties)
            {
                if (property.PropertyType == typeof(DynamicObjectCollection))
                {
                    _values[property.Name] = new DynamicObjectCollection(property.ItemType, this);
                }
            }
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object this[string propertyName]
        {
            get { return this[DynamicObjectType.Properties[propertyName]]; }
            set { this[DynamicObjectType.Properties[propertyName]] = value; }
        }

        public object this[int index]
        {
            get { return this[DynamicObjectType.Properties[index]]; }
            set { this[DynamicObjectType.Properties[index]] = value; }
        }

        public object this[DynamicProperty property]
        {
            get { return _values.TryGetValue(property.Name, out var value) ? value : null; }
            set { _values[property.Name] = value; }
        }

        /// <summary>
        /// A copy of this object shaped as the given type: properties of that type that this object
        /// lacks stay empty, rows and base-data objects are copied into the type's item types.
        /// </summary>
        public DynamicObject ProjectTo(DynamicObjectType type)
        {
            var copy = new DynamicObject(type);
            foreach (var property in type.Properties)
            {
                if (!DynamicObjectType.Properties.TryGetValue(property.Name, out var own)) continue;
                var value = this[own];
                if (value is DynamicObjectCollection rows && property.PropertyType == typeof(DynamicObjectCollection))
                {
                    var target = (DynamicObjectCollection)copy[property];
                    foreach (var row in rows)
                    {
                        target.Add(property.ItemType == null ? row : row.ProjectTo(property.ItemType));
                    }
                }
                else if (value is DynamicObject obj && property.ItemType != null)
                {
                    copy[property] = obj.ProjectTo(property.ItemType);
                }
                else
                {
                    copy[property] = value;
                }
            }
            return copy;
        }
    }

    [Serializable]
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType type, object parent = null)
        {
            DynamicCollectionItemPropertyType = type;
            Parent = parent;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }
        public object Parent { get; private set; }

        public void Sort<TKey>(Func<DynamicObject, TKey> keySelector)
        {
            var sorted = this.OrderBy(keySelector).ToList();
            Clear();
            foreach (var item in sorted) Add(item);
        }
    }
}
