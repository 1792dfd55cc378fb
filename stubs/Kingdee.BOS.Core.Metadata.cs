// Stand-in for the host platform's form metadata (Kingdee.BOS.Core.Metadata): a form's business info
// builds the bill's DynamicObjectType from its entities and fields; the layout holds appearances.
// Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.Metadata
{
    [Serializable]
    public abstract class AbstractBusinessMetadata
    {
    }

    [Serializable]
    public class FormMetadata : AbstractBusinessMetadata
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        /// <summary>100 bill, 400 base data, 500 dynamic form, others reports.</summary>
        public int ModelTypeId { get; set; } = 100;
        public int ModelTypeSubId { get; set; }
        public string BaseObjectId { get; set; }
        public string InheritPath { get; set; }
        public LayoutInfo LayoutInfo { get; set; } = new LayoutInfo();

        public LayoutInfo GetLayoutInfo() => LayoutInfo;
    }

    [Serializable]
    public class BusinessInfo
    {
        private readonly Form _form;
        private DynamicObjectType _type;

        public BusinessInfo(Form form)
        {
            _form = form;
        }

        public List<Entity> Entrys { get; } = new List<Entity>();
        public string BillNoFieldKey { get; set; }
        /// <summary>The key of the field holding the organisation that permissions go by.</summary>
        public string MainOrgFieldKey { get; set; }

        public void Add(Entity entity)
        {
            entity.Owner = this;
            Entrys.Add(entity);
            _type = null;
        }

        public void Add(Field field)
        {
            var entity = GetEntity(field.EntityKey);
            field.Entity = entity;
            entity.Fields.Add(field);
            _type = null;
        }

        public Form GetForm() => _form;

        public Field GetField(string key) =>
            key == null ? null : GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

        public List<Field> GetFieldList() => Entrys.SelectMany(e => e.Fields).ToList();

        public Entity GetEntity(string key) =>
            key == null ? null : Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public EntryEntity GetEntryEntity(string key) => GetEntity(key) as EntryEntity;

        public object GetElement(string key) => (object)GetEntity(key) ?? GetField(key);

        public Field GetBillNoField() => GetField(BillNoFieldKey);

        /// <summary>A copy of this info that keeps every entity but only the fields named.</summary>
        public BusinessInfo GetSubBusinessInfo(List<string> fieldKeys)
        {
            var keys = new HashSet<string>(fieldKeys.Where(k => k != null), StringComparer.OrdinalIgnoreCase);
            var copy = (BusinessInfo)ObjectUtils.CreateCopy(this);
            foreach (var entity in copy.Entrys)
            {
                entity.Fields.RemoveAll(f => !keys.Contains(f.Key));
            }
            copy.GetDynamicObjectType(true);
            return copy;
        }

        /// <summary>
        /// The bill's type, named by the form id with the key "Id": head fields are its properties,
        /// sub-heads and entries are row collections named by their entry name (sub-entries inside
        /// their parent's rows), base data values are objects of the looked-up form's type.
        /// </summary>
        public DynamicObjectType GetDynamicObjectType(bool rebuild = false)
        {
            if (_type != null && !rebuild) return _type;
            var bill = new DynamicObjectType(_form.Id);
            bill.RegisterSimpleProperty("Id", typeof(object), true);
            _type = bill;
            foreach (var entity in Entrys)
            {
                if (entity is HeadEntity)
                {
                    entity.BuiltType = bill;
                    entity.BuiltProperty = null;
                    RegisterFields(bill, entity);
                }
            }
            foreach (var entity in Entrys.Where(e => !(e is HeadEntity) && !(e is SubEntryEntity)))
            {
                BuildRows(bill, entity);
            }
            return bill;
        }

        private void BuildRows(DynamicObjectType parent, Entity entity)
        {
            var rowType = new DynamicObjectType(entity.EntryName);
            rowType.RegisterSimpleProperty("Id", typeof(object), true);
            if (!string.IsNullOrEmpty(entity.SeqFieldKey))
            {
                rowType.RegisterSimpleProperty("Seq", typeof(int));
            }
            RegisterFields(rowType, entity);
            entity.BuiltType = rowType;
            entity.BuiltProperty = parent.RegisterCollectionProperty(entity.EntryName, rowType);
            foreach (var sub in Entrys.OfType<SubEntryEntity>().Where(s => string.Equals(s.ParentEntityKey, entity.Key, StringComparison.OrdinalIgnoreCase)))
            {
                BuildRows(rowType, sub);
            }
        }

        private static void RegisterFields(DynamicObjectType type, Entity entity)
        {
            foreach (var field in entity.Fields)
            {
                if (field is BaseDataField bd)
                {
                    var refType = bd.RefFormDynamicObjectType;
                    if (field is MulBaseDataField || field is MulAssistantField)
                    {
                        var itemType = new DynamicObjectType(field.PropertyName);
                        itemType.RegisterSimpleProperty("Id", typeof(object), true);
                        RegisterBaseData(itemType, field.PropertyName, refType);
                        type.RegisterCollectionProperty(field.PropertyName, itemType);
                    }
                    else
                    {
                        RegisterBaseData(type, field.PropertyName, refType);
                    }
                }
                else
                {
                    type.RegisterSimpleProperty(field.PropertyName, field.ValueType);
                }
            }
        }

        private static void RegisterBaseData(DynamicObjectType type, string name, DynamicObjectType refType)
        {
            if (refType == null) type.RegisterSimpleProperty(name, typeof(DynamicObject));
            else type.RegisterComplexProperty(name, refType);
            type.RegisterSimpleProperty(name + "_Id", typeof(object));
        }
    }

    [Serializable]
    public class LayoutInfo
    {
        private readonly List<Appearance> _appearances = new List<Appearance>();

        public IEnumerable<Appearance> Appearances => _appearances;

        public void Add(Appearance appearance) => _appearances.Add(appearance);

        public Appearance GetAppearance(string key) =>
            _appearances.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

        public ControlAppearance GetControlAppearance(string key) => GetAppearance(key) as ControlAppearance;

        public ControlAppearance GetEntryEntityAppearance(string key) => GetControlAppearance(key);

        public FieldAppearance GetFieldAppearance(string key) => GetAppearance(key) as FieldAppearance;

        public IEnumerable<FieldAppearance> GetFieldAppearances() => _appearances.OfType<FieldAppearance>();
    }

    public static class FieldVisible
    {
        public const int PropFieldsTemplate = 1;
        public const int PropEntryFieldsTemplate = 2;
    }

    public static class MetaDataType
    {
        public const int BD = 1;
    }
}
