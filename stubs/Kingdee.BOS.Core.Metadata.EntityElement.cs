// Stand-in for the host platform's entities (Kingdee.BOS.Core.Metadata.EntityElement): head,
// sub-head, entry and sub-entry with their fields. Not the host's code.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    [Serializable]
    public class Entity
    {
        private string _entryName;

        public string Key { get; set; }
        public LocaleValue Name { get; set; }
        public string TableName { get; set; }
        public int EntityType { get; set; }
        public int ElementType { get; set; }
        public string SeqFieldKey { get; set; }
        public string EntryPkFieldName { get; set; }
        /// <summary>The name of the entity's rows in the bill; the key when not set.</summary>
        public string EntryName { get { return _entryName ?? Key; } set { _entryName = value; } }
        public List<Field> Fields { get; } = new List<Field>();

        /// <summary>The business info that holds this entity and builds its type.</summary>
        internal BusinessInfo Owner { get; set; }
        internal DynamicObjectType BuiltType { get; set; }
        internal DynamicProperty BuiltProperty { get; set; }

        public DynamicObjectType DynamicObjectType
        {
            get
            {
                if (BuiltType == null) Owner?.GetDynamicObjectType();
                return BuiltType;
            }
        }

        /// <summary>The property of the parent object that holds this entity's rows.</summary>
        public DynamicProperty DynamicProperty
        {
            get
            {
                if (BuiltType == null) Owner?.GetDynamicObjectType();
                return BuiltProperty;
            }
        }

        /// <summary>Adds the entity's row key to a query's select list.</summary>
        public void AddNoteSelectedItem(List<SelectorItemInfo> selectItems)
        {
            if (!string.IsNullOrEmpty(EntryPkFieldName))
            {
                selectItems.Add(new SelectorItemInfo(EntryPkFieldName));
            }
        }
    }

    [Serializable]
    public class HeadEntity : Entity
    {
    }

    [Serializable]
    public class SubHeadEntity : Entity
    {
    }

    [Serializable]
    public class EntryEntity : Entity
    {
        public DynamicProperty SeqDynamicProperty
        {
            get
            {
                if (string.IsNullOrEmpty(SeqFieldKey) || DynamicObjectType == null) return null;
                DynamicObjectType.Properties.TryGetValue("Seq", out var property);
                return property;
            }
        }
    }

    [Serializable]
    public class SubEntryEntity : EntryEntity
    {
        public string ParentEntityKey { get; set; }
        public EntryEntity ParentEntity => Owner?.GetEntity(ParentEntityKey) as EntryEntity;
    }

    public static class EntityType
    {
        public const int NotBillEntity = 2;
    }
}
