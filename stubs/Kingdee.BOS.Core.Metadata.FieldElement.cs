// Stand-in for the host platform's field classes (Kingdee.BOS.Core.Metadata.FieldElement): plain
// data the host fills; the property name defaults to the key. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FlexType;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    [Serializable]
    public class Field
    {
        private string _propertyName;

        public Field(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public LocaleValue Name { get; set; }
        public string EntityKey { get; set; }
        public Entity Entity { get; internal set; }
        public string PropertyName { get { return _propertyName ?? Key; } set { _propertyName = value; } }
        public string ControlFieldKey { get; set; }
        /// <summary>The mask type of the field's values; empty for none.</summary>
        public string CvpMkTypeId { get; set; }

        public DynamicProperty DynamicProperty
        {
            get
            {
                var type = Entity?.DynamicObjectType;
                return type != null && type.Properties.TryGetValue(PropertyName, out var property) ? property : null;
            }
        }

        /// <summary>The field named by ControlFieldKey in the same form.</summary>
        public Field ControlField => string.IsNullOrEmpty(ControlFieldKey) ? null : Entity?.Owner?.GetField(ControlFieldKey);

        /// <summary>The .NET type of the field's value in a bill.</summary>
        internal virtual Type ValueType => typeof(string);

        public override string ToString() => Key;
    }

    [Serializable]
    public class ProxyField : Field
    {
        public ProxyField(string key) : base(key) { }
    }

    [Serializable]
    public class LookUpObject
    {
        public LookUpObject(string formId, BusinessInfo businessInfo = null)
        {
            FormId = formId;
            BusinessInfo = businessInfo;
        }

        public string FormId { get; private set; }
        /// <summary>The looked-up form's business info, which types the base-data values.</summary>
        public BusinessInfo BusinessInfo { get; set; }
    }

    [Serializable]
    public class BaseDataProperty
    {
        public BaseDataProperty(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    [Serializable]
    public class BaseDataField : Field
    {
        private DynamicObjectType _refType;
        private List<string> _refPropertyKeys;

        public BaseDataField(string key) : base(key) { }

        public LookUpObject LookUpObject { get; set; }
        /// <summary>The key of the looked-up form's field that the cell shows by default.</summary>
        public string SrcDisplayFieldName { get; set; }
        public BaseDataProperty NameProperty { get; set; }
        public BaseDataProperty NumberProperty { get; set; }

        public DynamicObjectType RefFormDynamicObjectType
        {
            get { return _refType ?? LookUpObject?.BusinessInfo?.GetDynamicObjectType(); }
            set { _refType = value; }
        }

        public List<string> GetRefPropertyKeys()
        {
            if (_refPropertyKeys == null)
            {
                _refPropertyKeys = new[] { NumberProperty?.Key, NameProperty?.Key, SrcDisplayFieldName }
                    .Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            }
            return _refPropertyKeys;
        }

        public string GetRefPropertyNameByKey(string key)
        {
            return LookUpObject?.BusinessInfo?.GetField(key)?.PropertyName ?? key;
        }

        internal override Type ValueType => typeof(Orm.DataEntity.DynamicObject);
    }

    [Serializable]
    public class MulBaseDataField : BaseDataField
    {
        public MulBaseDataField(string key) : base(key) { }
    }

    [Serializable]
    public class AssistantField : BaseDataField
    {
        public AssistantField(string key) : base(key) { }
    }

    [Serializable]
    public class MulAssistantField : BaseDataField
    {
        public MulAssistantField(string key) : base(key) { }
    }

    [Serializable]
    public class BaseDataTextField : BaseDataField
    {
        public BaseDataTextField(string key) : base(key) { }
        public int InputModelNumber { get; set; }
    }

    [Serializable]
    public class LotField : BaseDataField
    {
        public LotField(string key) : base(key) { }
        public int InputModelNumber { get; set; }
    }

    /// <summary>A property of the base data chosen in the control field.</summary>
    [Serializable]
    public class BasePropertyField : Field
    {
        public BasePropertyField(string key) : base(key) { }

        public string SrcDisplayFieldName { get; set; }
        public Field SourceField => (ControlField as BaseDataField)?.LookUpObject?.BusinessInfo?.GetField(SrcDisplayFieldName);
    }

    [Serializable]
    public class DecimalField : Field
    {
        public DecimalField(string key) : base(key) { }

        public int FieldScale { get; set; } = 2;
        public bool DisplayByReallyPrecision { get; set; }
        public bool ZeroShow { get; set; } = true;
        public bool IsZeroShow() => ZeroShow;
        internal override Type ValueType => typeof(decimal);
    }

    [Serializable]
    public class QtyField : DecimalField
    {
        public QtyField(string key) : base(key) { }
        public bool IsControlPrecision { get; set; }
    }

    [Serializable]
    public class AmountField : DecimalField
    {
        public AmountField(string key) : base(key) { }
    }

    /// <summary>Shows the amount of the control field in words.</summary>
    [Serializable]
    public class AmountDisplayField : Field
    {
        public AmountDisplayField(string key) : base(key) { }
        public string UpperStyle { get; set; }
    }

    [Serializable]
    public class IntegerField : Field
    {
        public IntegerField(string key) : base(key) { }
        public bool ZeroShow { get; set; } = true;
        public bool IsZeroShow() => ZeroShow;
        internal override Type ValueType => typeof(int);
    }

    [Serializable]
    public class PrintTimesField : IntegerField
    {
        public PrintTimesField(string key) : base(key) { }
    }

    [Serializable]
    public class CheckBoxField : Field
    {
        public CheckBoxField(string key) : base(key) { }
        internal override Type ValueType => typeof(bool);
    }

    [Serializable]
    public class ComboField : Field
    {
        public ComboField(string key) : base(key) { }

        /// <summary>Item value to caption.</summary>
        public Dictionary<string, string> EnumItems { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetEnumItemName(object value)
        {
            return value != null && EnumItems.TryGetValue(value.ToString(), out var name) ? name : null;
        }
    }

    [Serializable]
    public class MulComboField : ComboField
    {
        public MulComboField(string key) : base(key) { }
    }

    [Serializable]
    public class BillStatusField : ComboField
    {
        public BillStatusField(string key) : base(key) { }
        public string GetStatusName(object value) => GetEnumItemName(value);
    }

    [Serializable]
    public class DateTimeField : Field
    {
        public DateTimeField(string key) : base(key) { }
        internal override Type ValueType => typeof(DateTime);
    }

    [Serializable]
    public class DateField : DateTimeField
    {
        public DateField(string key) : base(key) { }
    }

    [Serializable]
    public class TimeField : Field
    {
        public TimeField(string key) : base(key) { }
    }

    [Serializable]
    public class ImageField : Field
    {
        public ImageField(string key) : base(key) { }
        internal override Type ValueType => typeof(byte[]);
    }

    [Serializable]
    public class FileServerField : Field
    {
        public FileServerField(string key) : base(key) { }
    }

    [Serializable]
    public class ImageFileServerField : FileServerField
    {
        public ImageFileServerField(string key) : base(key) { }
    }

    [Serializable]
    public class PictureField : Field
    {
        public PictureField(string key) : base(key) { }
    }

    [Serializable]
    public class LargeTextField : Field
    {
        public LargeTextField(string key) : base(key) { }
    }

    [Serializable]
    public class MultiLangTextField : Field
    {
        public MultiLangTextField(string key) : base(key) { }
        internal override Type ValueType => typeof(LocaleValue);
    }

    [Serializable]
    public class RelatedFlexGroupField : Field
    {
        public RelatedFlexGroupField(string key) : base(key) { }

        public string RelatedBaseDataFlexGroupField { get; set; }
        public BusinessInfo RelateFlexBusinessInfo { get; set; }
        public BDFlexType BDFlexType { get; set; } = new BDFlexType();
        internal override Type ValueType => typeof(Orm.DataEntity.DynamicObject);
    }

    [Serializable]
    public class SourceBillTypeField : Field
    {
        public SourceBillTypeField(string key) : base(key) { }

        /// <summary>Source bill type value to its name.</summary>
        public Dictionary<string, string> ItemNames { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public object GetItemName(object value) => value != null && ItemNames.TryGetValue(value.ToString(), out var name) ? name : value;
    }

    [Serializable]
    public class AttachmentField : Field
    {
        public AttachmentField(string key) : base(key) { }
    }
}
