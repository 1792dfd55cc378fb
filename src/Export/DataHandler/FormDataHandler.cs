/*
 * Wraps one bill's data object and its form metadata, and turns the field cells of a print or
 * export template into display values. CreateCellValueInfo is the entry point: FillCellValueInfo
 * picks a Fill* helper by field type, and many of those helpers call FillCellValueInfo again for
 * fields of a referenced base-data record; masking and cell parameters are applied last. Field
 * permission is checked against BillAllowFieldList, and each result is memoised per organisation
 * and field key. Images are preloaded into PictureCache by CacheImage, using ids collected from
 * the template cells. Image cells only read that cache, so CacheImage must run before cells are
 * filled. The caches and the merged sub-entry rows live on the instance and are shared by every
 * later call.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ChoiceElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Log;
using Kingdee.BOS.NotePrinting.Framework.Masking;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.CommonElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.FileServer;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FlexType;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.OrgConstants;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.GenDocLayoutElement;
using System.Runtime.InteropServices;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    using Core = Kingdee.BOS.Core;

    /// <summary>
    /// BOS单据数据实体包装类
    /// </summary>
    [Serializable]
    public partial class FormDataHandler
    {
        /// <summary>
        /// Root (head) data object of the bill. Head-level values are always read from here, even
        /// while an entry row is being filled.
        /// </summary>
        private Orm.DataEntity.DynamicObject _formData;

        /// <summary>
        /// Created once in the constructor for this form's id. Used to read file data by GUID, to
        /// load master records of base data, and to load the metadata of referenced base-data
        /// forms.
        /// </summary>
        private AbstractDataProvider _dataProvider;

        public FormDataHandler(Context ctx, FormMetadata meta, Orm.DataEntity.DynamicObject data)
        {
            Context = ctx;
            Metadata = meta;
            _formData = data;
            _dataProvider = new DataProviderOnServer(ctx, Metadata.Id);
        }

        /// <summary>
        /// 数据权限过滤折叠
        /// </summary>
        public Tuple<bool, Core.Metadata.FieldElement.Field> UseOrgFilterAndOrgField { get; internal set; }
        /// <summary>
        /// Per-organisation field authorisation results. When this is null, GetFieldPermission
        /// treats every field as allowed.
        /// </summary>
        public List<FieldAuthResult> BillAllowFieldList { get; set; }
        public Context Context { get; set; }
        /// <summary>
        /// 元数据对象
        /// </summary>
        public FormMetadata Metadata { get; set; }
        /// <summary>
        /// 是否为导出操作
        /// </summary>
        public bool IsForExportAction { get; set; }

        /// <summary>
        /// Maps the FormId of a looked-up base-data form (ignoring case) to that form's fields,
        /// keyed by field key ignoring case. Filled lazily by GetBaseDataRefFields.
        /// </summary>
        private Dictionary<string, Dictionary<string, Core.Metadata.FieldElement.Field>>
            _baseFieldRefFieldsCache =
                new Dictionary<string, Dictionary<string, Core.Metadata.FieldElement.Field>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Concurrent because CacheImage writes to it from a parallel loop. Keys are raw picture
        /// ids, "watermarkByte[]_" plus a file name, or type, field key and master id joined by
        /// underscores.
        /// </summary>
        private ConcurrentDictionary<string, byte[]> _pictureCache = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Memo of permission results: organisation id, then field key, then allowed. Organisation
        /// 0 is used when no organisation filter applies or no organisation value could be read.
        /// </summary>
        private Dictionary<long, Dictionary<string, bool>> _orgFieldKeyAllowDictionary =
            new Dictionary<long, Dictionary<string, bool>>();
        /// <summary>
        /// Flattened sub-entry rows per sub-entry key, built once by GetSubEntryDatasInOne and
        /// reused afterwards.
        /// </summary>
        private Dictionary<string, Orm.DataEntity.DynamicObjectCollection> _subEntryDatasInOne =
            new Dictionary<string, Orm.DataEntity.DynamicObjectCollection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decides whether a field needs masking and produces the masked text at the end of
        /// FillCellValueInfo.
        /// </summary>
        private MkHelper _mkHelper = new MkHelper();
        public BusinessInfo BusinessInfo
        {
            get { return Metadata.BusinessInfo; }
        }

        public ConcurrentDictionary<string, byte[]> PictureCache
        {
            get { return _pictureCache; }
            // A null assignment is replaced with an empty dictionary, so the getter never returns
            // null. A non-null dictionary can be shared with other handlers to reuse their images.
            set
            {
                if (value == null)
                {
                    _pictureCache = new ConcurrentDictionary<string, byte[]>();
                }
                else
                {
                    _pictureCache = value;
                }
            }
        }

        /// <summary>
        /// 基础资料属性字段缓存
        /// </summary>
        public Dictionary<string, Dictionary<string, Core.Metadata.FieldElement.Field>> BaseFieldRefFieldsCache
        {
            get { return _baseFieldRefFieldsCache; }
            // The given dictionary is stored as is, so several handlers can share one field cache.
            // Unlike PictureCache, this setter does not replace null.
            set { _baseFieldRefFieldsCache = value; }
        }
        /// <summary>
        /// 获取单据编号
        /// </summary>
        public string GetBillNo()
        {
            Core.Metadata.FieldElement.Field billNoField = BusinessInfo.GetBillNoField();
            if (billNoField != null)
            {
                // GetRawValue returns null both when the property is missing and when its value is
                // null. Either case falls through to the GUID.
                object billNo = GetRawValue(billNoField, _formData);
                if (billNo != null)
                {
                    return billNo.ToString();
                }
            }
            // With no bill-number field or no value, a fresh random GUID is returned as 32 hex
            // digits without hyphens. Two calls then give different results.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 获取表头动态对象集合
        /// </summary>
        public Orm.DataEntity.DynamicObject GetHeadDynamicObject(string key)
        {
            Entity entity = BusinessInfo.GetEntity(key);
            // Sub-head data is stored as a collection under the root object and only its first row
            // is used. An absent or empty collection yields a new blank object, so callers never
            // receive null here.
            if (entity is SubHeadEntity)
            {
                Orm.DataEntity.DynamicObjectCollection dataCollection = GetRawValue(entity.DynamicObjectType.Name, _formData) as Orm.DataEntity.DynamicObjectCollection;
                if (dataCollection == null || dataCollection.Count == 0)
                {
                    return new Orm.DataEntity.DynamicObject(entity.DynamicObjectType);
                }
                return dataCollection[0];
            }
            return _formData;
        }

        /// <summary>
        /// Entry point for one template cell. The FieldCellInfo is attached before filling because
        /// several helpers read PropertyKey2, parameters or the watermark flag from it.
        /// </summary>
        public CellValueInfo CreateCellValueInfo(FieldCellInfo item, Orm.DataEntity.DynamicObject entityData)
        {
            Core.Metadata.FieldElement.Field field = item.Field;
            CellValueInfo valueInfo = new CellValueInfo();
            valueInfo.CellInfo = item;
            FillCellValueInfo(field, item.PropertyKey, item.LCID, entityData, valueInfo);
            return valueInfo;
        }

        private void FillCellValueInfo(Core.Metadata.FieldElement.Field field, string propertyKey, int lcid, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            // The cast gives null when the value info was made by CreateEmptyValueInfo, whose
            // CellInfo is not a FieldCellInfo. Later steps that need the cell info then skip
            // themselves.
            FieldCellInfo cellInfo = null;
            if (valueInfo != null)
            {
                cellInfo = valueInfo.CellInfo as FieldCellInfo;
            }
            // Cells without a field are virtual columns: row sequence, row inner id, status
            // watermark, or any other key.
            if (field == null)
            {
                if (IsSeqField(valueInfo))
                {
                    valueInfo.Value = GetRawValue("Seq", entityData);
                    HandleParameter(valueInfo);
                    return;
                }
                else if (IsInnerIdField(valueInfo))
                {
                    // Rows whose type has no primary key fall back to the sequence number. When a
                    // key exists, a missing value becomes 0.
                    if (entityData.DynamicObjectType.PrimaryKey == null)
                    {
                        valueInfo.Value = GetRawValue("Seq", entityData);
                    }
                    else
                    {
                        valueInfo.Value = GetRawValue(entityData.DynamicObjectType.PrimaryKey.Name, entityData, 0);
                    }
                    return;
                }

                // A watermark cell takes its image from the layout appearance registered under the
                // cell's field key.
                if (cellInfo != null && cellInfo.IsWatermark)
                {
                    FillWatermarkValueInfo(Metadata.GetLayoutInfo().GetAppearance(cellInfo.FieldKey) as WaterMarkAppearance, entityData, valueInfo);
                    return;
                }
                // For any model sub-type other than 903, an unresolved cell shows its own full
                // key. For 903 it stays empty.
                if (Metadata.ModelTypeSubId != 903)
                {
                    valueInfo.Value = valueInfo.CellInfo.FullKey;
                }
                return;
            }
            // A field with no property name, or no row to read from, leaves the value untouched
            // and skips masking and parameters.
            if (entityData == null || string.IsNullOrWhiteSpace(field.PropertyName))
            {
                return;
            }
            // Denied fields show "***" and return before masking or parameter processing, so
            // neither can change the placeholder.
            if (!HasFieldPermission(field, entityData))
            {
                valueInfo.Value = "***";
                return;
            }
            object rawValue = GetRawValue(field, entityData);
            // MulComboField, BaseDataTextField and LotField are passed as ComboField or
            // BaseDataField into the helpers they reach. The specific checks must therefore stay
            // ahead of the general ComboField and BaseDataField checks, or they would be caught by
            // them.
            if (field is MulBaseDataField || field is MulAssistantField)
            {
                FillMulBaseDataValueInfo(field as BaseDataField, propertyKey, lcid, rawValue as Orm.DataEntity.DynamicObjectCollection, valueInfo);
            }
            else if (field is BaseDataTextField)
            {
                BaseDataTextField textField = field as BaseDataTextField;
                FillBaseDataTextValueInfo(textField.InputModelNumber, textField, propertyKey, lcid, entityData, valueInfo);
            }
            else if (field is LotField)
            {
                LotField textField = field as LotField;
                FillBaseDataTextValueInfo(textField.InputModelNumber, textField, propertyKey, lcid, entityData, valueInfo);
            }
            else if (field is BaseDataField)
            {
                FillBaseDataValueInfo(field as BaseDataField, propertyKey, lcid, rawValue as Orm.DataEntity.DynamicObject, valueInfo);
            }
            else if (field is BasePropertyField)
            {
                FillBasePropertyValueInfo(field as BasePropertyField, propertyKey, lcid, entityData, valueInfo);
            }
            else if (field is CheckBoxField)
            {
                FillCheckBoxValueInfo(rawValue, valueInfo);
            }
            else if (field is MulComboField)
            {
                FillMulComboValueInfo(field as MulComboField, lcid, rawValue, valueInfo);
            }
            else if (field is ComboField)
            {
                FillComboValueInfo(field as ComboField, lcid, rawValue, valueInfo);
            }
            else if (field is DateTimeField || field is TimeField)
            {
                FillDateTimeValueInfo(field, rawValue, valueInfo);
            }
            else if (field is IntegerField)
            {
                FillIntegerValueInfo(field as IntegerField, rawValue, valueInfo);
            }
            else if (field is DecimalField)
            {
                FillDecimalValueInfo(field as DecimalField, propertyKey, entityData, valueInfo);
            }
            else if (field is ImageField)
            {
                FillImageValueInfo(rawValue, propertyKey, valueInfo);
            }
            else if (field is ImageFileServerField || field is PictureField)
            {
                FillImageFileValueInfo(rawValue, propertyKey, valueInfo);
            }
            else if (field is LargeTextField)
            {
                FillLargeTextValueInfo(field, propertyKey, entityData, valueInfo);
            }
            else if (field is MultiLangTextField)
            {
                // Picks the text for the cell's LCID. A missing locale falls back to the value's
                // ToString, and blank text becomes "".
                valueInfo.Value = GetMultiLangFieldValue(rawValue as LocaleValue, lcid);
            }
            else if (field is RelatedFlexGroupField)
            {
                FillRelatedFlexGroupValueInfo(field as RelatedFlexGroupField, lcid, rawValue as Orm.DataEntity.DynamicObject, entityData, valueInfo);
            }
            else if (field is AmountDisplayField)
            {
                FillAmountDisplayValueInfo(field as AmountDisplayField, entityData, valueInfo);
            }
            else if (field is SourceBillTypeField)
            {
                valueInfo.Value = FillSourceBillTypeField(field as SourceBillTypeField, rawValue, valueInfo);
            }
            else
            {
                // Any other field type passes its stored value through unchanged.
                valueInfo.Value = rawValue;
            }
            // Masking runs after type formatting. When a DataFormat was set, the formatted text
            // (for example a decimal with its number format) is masked instead of the raw value.
            if (valueInfo != null && _mkHelper.IsNeedMk(field))
            {
                string vStr = ObjectUtils.GetString(valueInfo.Value);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(valueInfo.DataFormat))
                {
                    vStr = valueInfo.GetStringValue();
                }
                valueInfo.Value = _mkHelper.GetMkValue(this.Context, null, vStr, field.CvpMkTypeId);
            }
            // Cell parameters always run last, so they see the final, possibly masked, value.
            HandleParameter(valueInfo);
        }

        /// <summary>
        /// Only a cell key with at least two dot-separated parts whose last part is "FName" is
        /// turned into the item name. For "X.FName" the name is returned; for "X" or "X.FNumber"
        /// the raw value is returned unchanged.
        /// </summary>
        private object FillSourceBillTypeField(SourceBillTypeField field, object rawValue, CellValueInfo valueInfo)
        {
            if (field != null && valueInfo != null && valueInfo.CellInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(valueInfo.CellInfo.Key))
            {
                String[] propertyKeys = valueInfo.CellInfo.Key.Split('.');
                if (propertyKeys.Length > 1)
                {
                    String lastPropertyKeys = propertyKeys[propertyKeys.Length - 1];
                    if (StringUtils.EqualsIgnoreCase(lastPropertyKeys, "FName"))
                    {
                        rawValue = field.GetItemName(rawValue);
                    }
                }
            }
            return rawValue;
        }

        /// <summary>
        /// The control field's current value is matched, ignoring case, against each watermark's
        /// StatusValue. The image file name uses the user's locale LCID, not the cell's LCID, for
        /// example "&lt;ImageKey&gt;_2052.png".
        /// </summary>
        private void FillWatermarkValueInfo(WaterMarkAppearance waterMarkAppearance, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            if (waterMarkAppearance != null)
            {
                Core.Metadata.FieldElement.Field formField = BusinessInfo.GetFieldList()
                    .Find(p => StringUtils.EqualsIgnoreCase(p.Key, waterMarkAppearance.ControlKey));
                if (formField != null)
                {
                    object ctlValue = GetRawValue(formField, entityData);
                    StatusWaterMark image =
                        waterMarkAppearance.WaterMarks.Find(
                            p => StringUtils.EqualsIgnoreCase(p.StatusValue, ObjectUtils.GetString(ctlValue)));
                    if (image != null)
                    {
                        string fileName = $"{image.ImageKey}_{this.Context.UserLocale.LCID}.png";
                        valueInfo.Value = GetWatermark(fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Results are cached by file name, including the empty array returned for a missing file.
        /// Each watermark file is therefore looked up on disk at most once per cache.
        /// </summary>
        private byte[] GetWatermark(string fileName)
        {
            string key = "watermarkByte[]_" + fileName;
            byte[] buffer;
            if (!PictureCache.TryGetValue(key, out buffer))
            {
                buffer = GetStampByPhysicalPath(fileName);
                PictureCache[key] = buffer;
            }
            return buffer;
        }

        /// <summary>
        /// Looks in the common images folder first, then in its WaterMarks subfolder. If the file
        /// is in neither, or cannot be read (the error is logged), an empty array is returned
        /// instead of null.
        /// </summary>
        private byte[] GetStampByPhysicalPath(string fileName)
        {
            byte[] stamp = new byte[0];
            string physicalPath = PathUtils.GetPhysicalPath("images\\biz\\default\\Common", fileName);
            if (!File.Exists(physicalPath))
            {
                physicalPath = PathUtils.GetPhysicalPath("images\\biz\\default\\Common\\WaterMarks", fileName);
            }
            if (File.Exists(physicalPath))
            {
                try
                {
                    stamp = File.ReadAllBytes(physicalPath);
                }
                catch (Exception e)
                {
                    LoggerWithContext.Error(this.Context, "ExcelPrint.GetStampByPhysicalPath", string.Format("文件操作异常,physicalPath:{0}", physicalPath), e);
                }
            }
            return stamp;
        }

        /// <summary>
        /// 是否为序时簿中的主键字段【实体.内码_FNumber】
        /// </summary>
        /// <param name="valueInfo"></param>
        /// <returns></returns>
        private bool IsInnerIdField(CellValueInfo valueInfo)
        {
            // Builds the inner-id cell info for the same entity and compares keys ignoring case. A
            // match means the cell asks for the row's primary key rather than for a field.
            FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
            if (cellInfo != null)
            {
                FieldCellInfo primaryKeyInfo = FieldCellInfo.CreateInnerIdInfo(cellInfo.EntityKey);
                return StringUtils.EqualsIgnoreCase(cellInfo.Key, primaryKeyInfo.Key);
            }
            return false;
        }

        /// <summary>
        /// True only when the cell's field key equals the entity's sequence-field key, ignoring
        /// case. A blank field key or an unknown entity gives false.
        /// </summary>
        private bool IsSeqField(CellValueInfo valueInfo)
        {
            FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
            if (!cellInfo.FieldKey.IsNullOrEmptyOrWhiteSpace())
            {
                Entity entity = BusinessInfo.GetEntity(cellInfo.EntityKey);
                if (entity != null && StringUtils.EqualsIgnoreCase(entity.SeqFieldKey, cellInfo.FieldKey))
                {
                    return true;
                }
            }
            return false;
        }

        public static void HandleParameter(CellValueInfo valueInfo)
        {
            // Value infos without a FieldCellInfo carry no parameters, so they are left as they
            // are.
            FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
            if (cellInfo == null)
            {
                return;
            }
            object newValue;
            // The parameters are evaluated on the string from GetStringValueWithoutTH. When
            // Process reports a change, its output replaces the value.
            if (ParameterHandler.Process(valueInfo.GetStringValueWithoutTH(), cellInfo.Parameters, InvokeType.Server, out newValue))
            {
                // A byte-array result is treated as a picture. DataFormat "False" is the same flag
                // FillImageValueInfo uses to turn off automatic picture sizing.
                if (newValue is Byte[])
                {
                    valueInfo.DataFormat = false.ToString();
                }
                valueInfo.Value = newValue;
            }
        }

        /// <summary>
        /// 字段级权限
        /// </summary>
        /// <param name="field"></param>
        /// <param name="entityData"></param>
        /// <returns></returns>
        private bool HasFieldPermission(Core.Metadata.FieldElement.Field field, Orm.DataEntity.DynamicObject entityData)
        {
            bool hasFieldPermission = true;
            // A property field may be absent from the form's field list. In that case permission
            // is checked on its control field instead.
            if (BusinessInfo.GetField(field.Key) == null && field is BasePropertyField)// 属性字段不一定存在于table.Field中,需取出对应的控制字段
            {
                field = ((BasePropertyField)field).ControlField;
            }
            hasFieldPermission = GetFieldPermission(BillAllowFieldList, field, entityData);
            return hasFieldPermission;
        }

        private bool GetFieldPermission(List<FieldAuthResult> authResults, Core.Metadata.FieldElement.Field field, Orm.DataEntity.DynamicObject entityData)
        {
            if (null == authResults)
            {
                return true;
            }
            // The organisation-filter decision is worked out on the first call only and kept in
            // UseOrgFilterAndOrgField. If the form uses the filter but its organisation field
            // cannot be found, filtering is turned off.
            string orgField = string.Empty;
            if (UseOrgFilterAndOrgField == null)
            {
                bool isUseOrgFilter = Utils.IsUseOrgFilter(ref orgField, Metadata.BusinessInfo);
                if (isUseOrgFilter)
                {
                    Core.Metadata.FieldElement.Field fld = Metadata.BusinessInfo.GetField(orgField);
                    if (fld != null)
                    {
                        UseOrgFilterAndOrgField = new Tuple<bool, Core.Metadata.FieldElement.Field>(isUseOrgFilter, fld);
                    }
                    else
                    {
                        UseOrgFilterAndOrgField = new Tuple<bool, Core.Metadata.FieldElement.Field>(false, null);
                    }
                }
                else
                {
                    UseOrgFilterAndOrgField = new Tuple<bool, Core.Metadata.FieldElement.Field>(false, null);
                }
            }
            long curOrgValue = 0;
            if (UseOrgFilterAndOrgField.Item1)
            {
                // The organisation id is read from the property "<PropertyName>_Id". For a
                // head-level organisation field it comes from the root object, even when an entry
                // row is being filled.
                orgField = UseOrgFilterAndOrgField.Item2.PropertyName + "_Id";
                if (UseOrgFilterAndOrgField.Item2.Entity is HeadEntity)
                {
                    entityData = _formData;
                }
                if (entityData.DynamicObjectType.Properties.ContainsKey(orgField) && entityData[orgField] != null)
                {
                    // A missing, null or non-numeric organisation value leaves curOrgValue at 0.
                    // With filtering on, 0 always leads to a denial below.
                    long.TryParse(entityData[orgField].ToString(), out curOrgValue);
                }
            }
            string fieldKey = field.Key;
            // Results are memoised per organisation and field key. Different rows of the same
            // organisation reuse one evaluation.
            if (_orgFieldKeyAllowDictionary.ContainsKey(curOrgValue) && _orgFieldKeyAllowDictionary[curOrgValue].ContainsKey(fieldKey))
            {
                return _orgFieldKeyAllowDictionary[curOrgValue][fieldKey];
            }
            bool allow = GetFieldPermission(authResults, UseOrgFilterAndOrgField.Item1, curOrgValue, fieldKey);
            if (!_orgFieldKeyAllowDictionary.ContainsKey(curOrgValue))
            {
                _orgFieldKeyAllowDictionary[curOrgValue] = new Dictionary<string, bool>();
            }
            _orgFieldKeyAllowDictionary[curOrgValue][fieldKey] = allow;
            return allow;
        }

        /// <summary>
        /// With the organisation filter, only the first auth result whose Org.Id equals orgValue
        /// decides. No match or orgValue &lt;= 0 denies. Example: an organisation of 0 gives false,
        /// and the cell shows "***".
        /// </summary>
        private bool GetFieldPermission(List<FieldAuthResult> authResults, bool isUseOrgFilter, long orgValue, string fieldKey)
        {
            if (isUseOrgFilter)
            {
                if (orgValue > 0)
                {
                    foreach (FieldAuthResult item in authResults)
                    {
                        if (orgValue == item.Org.Id)
                        {
                            return item.FieldAllow(fieldKey);
                        }
                    }
                }
                return false;
            }
            Form frm = Metadata.BusinessInfo.GetForm();
            // Base-data forms with the DENY strategy use FieldIsAllowAndDenyFirst over all
            // results. Otherwise one permitting result is enough to allow the field.
            if (frm.ElementType == MetaDataType.BD && frm.StrategyType == Permission.BDStrategyType.DENY)
            {
                return FieldAuthResult.FieldIsAllowAndDenyFirst(authResults, fieldKey);
            }
            foreach (FieldAuthResult item in authResults)
            {
                if (item.FieldAllow(fieldKey))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 【获取图片并缓存】
        /// </summary>
        /// <param name="dctFields"></param>
        public void CacheImage(Dictionary<string, List<FieldCellInfo>> dctFields)
        {
            HashSet<string> needLoadPicIds = this.GetPicIds(dctFields);
            CacheImage(needLoadPicIds);
        }
        private void CacheImage(HashSet<string> needLoadPicIds)
        {
            if (needLoadPicIds == null || needLoadPicIds.Count == 0)
            {
                return;
            }

            HashSet<string> ids = needLoadPicIds;
            ParallelOptions pos = new ParallelOptions();
            // At most two pictures are fetched at once. Every write goes to the concurrent
            // PictureCache, so the parallel loop shares no other state.
            pos.MaxDegreeOfParallelism=2;
            Parallel.ForEach(ids, pos,
                (id) =>
                {
                    byte[] imgByte = this.GetImageByte(id);
                    // Null or empty results are not cached. A later CacheImage call will therefore
                    // try those ids again.
                    if (imgByte != null && imgByte.Length > 0)
                    {
                        PictureCache[id] = imgByte;
                    }
                });
        }

        private byte[] GetImageByte(string picId)
        {
            Guid pictureId;
            // A GUID id is read through the data provider. Any other non-blank id is treated as a
            // relative URL.
            bool myPictureId = Guid.TryParse(picId, out pictureId);
            if (!myPictureId)
            {
                if (string.IsNullOrWhiteSpace(picId))
                {
                    return null;
                }
                //修改nail=1，为nail=0
                Regex reg = new Regex("nail=1");
                // Every "nail=1" in the id is changed to "nail=0" before the request URL is
                // prefixed and the picture is downloaded.
                picId = reg.Replace(picId, "nail=0");
                picId = string.Format("{0}{1}", this.GetRequstUrl(), picId);
                UriBuilder b = new UriBuilder(picId);
                Uri uri = b.Uri;
                using (WebClient client = new WebClient())
                {
                    ///下载图片
                    try
                    {
                        // A failed download is ignored and ends in a null result, so one bad
                        // picture does not stop the parallel loop.
                        return client.DownloadData(uri);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                return _dataProvider.GetFileData(picId);
            }
            return null;
        }

        private HashSet<string> GetPicIds(Dictionary<string, List<FieldCellInfo>> dctFields)
        {
            // A null cell map gives null, which CacheImage treats the same as an empty set.
            if (dctFields == null)
            {
                return null;
            }
            List<string> ids = new List<string>();
            foreach (KeyValuePair<string, List<FieldCellInfo>> fieldCellList in dctFields)
            {
                foreach (FieldCellInfo cellInfo in fieldCellList.Value)
                {
                    Core.Metadata.FieldElement.Field field = cellInfo.Field;

                    // Cells may carry only a field key. The field is then looked up in the bill's
                    // metadata.
                    if (field == null)
                    {
                        field = this.BusinessInfo.GetField(cellInfo.FieldKey);
                    }
                    if (IsImageFile(field))
                    {
                        FillImageIds(field, ids);
                    }
                    else if (field is BasePropertyField)
                    {
                        BasePropertyField bp = field as BasePropertyField;
                        // A property field counts as a picture only when its source field is an
                        // image file field and it has a control field. Ids are then read from the
                        // referenced base-data records.
                        if (bp.SourceField != null && IsImageFile(bp.SourceField) && bp.ControlField != null)
                        {
                            FillBaseDataImageIds(bp.ControlField as BaseDataField, bp.SourceField as FileServerField, ids);
                        }
                    }
                    else if (field is BaseDataField && !string.IsNullOrWhiteSpace(cellInfo.PropertyKey))
                    {
                        BaseDataField bdField = field as BaseDataField;
                        if (bdField.LookUpObject != null)
                        {
                            Core.Metadata.FieldElement.Field fld = GetBaseDataRefField(bdField, cellInfo.PropertyKey);
                            if (IsImageFile(fld))
                            {
                                FillBaseDataImageIds(bdField, fld as FileServerField, ids);
                            }
                        }
                    }
                }
            }
            // Blank ids are dropped and ids already in PictureCache are skipped. The HashSet also
            // removes duplicates when several rows point to the same picture.
            ids = ids.FindAll(e => !string.IsNullOrWhiteSpace(e));
            {
                HashSet<string> needLoadPicIds = new HashSet<string>();
                foreach (string id in ids)
                {
                    if (!this.PictureCache.ContainsKey(id))
                    {
                        needLoadPicIds.Add(id);
                    }
                }
                return needLoadPicIds;
            }
        }

        private void FillBaseDataImageIds(BaseDataField bdField, FileServerField bpField, List<string> ids)
        {
            // Reads the base-data object from the head, or from each entry row, then reads the
            // image property from it. A missing object gives "" through GetRawValue's default and
            // is filtered out later.
            if (bdField != null && bpField != null)
            {
                if (bdField.Entity is HeadEntity)
                {
                    Orm.DataEntity.DynamicObject refObject = this.GetRawValue(bdField, _formData) as Orm.DataEntity.DynamicObject;
                    ids.Add(this.GetRawValue(bpField, refObject, "").ToString());
                }
                else
                {
                    Orm.DataEntity.DynamicObjectCollection dataCollection = this.GetEntryDynamicObjects(bdField.Entity);
                    if (dataCollection != null)
                    {
                        foreach (Orm.DataEntity.DynamicObject datum in dataCollection)
                        {
                            Orm.DataEntity.DynamicObject refObject = this.GetRawValue(bdField, datum) as Orm.DataEntity.DynamicObject;
                            ids.Add(this.GetRawValue(bpField, refObject, "").ToString());
                        }
                    }
                }
            }
        }

        private void FillImageIds(Core.Metadata.FieldElement.Field field, List<string> ids)
        {
            // Head fields give one id. Sub-entry fields are gathered across all parent rows. Other
            // entry fields give one id per entry row, with "" for missing values.
            if (field.Entity is HeadEntity)
            {
                ids.Add(GetRawValue(field, _formData, "").ToString());
            }
            else if (field.Entity is SubEntryEntity)
            {
                List<string> subEntryValues = GetFieldValueBySubEntity(field, _formData);
                if (!ListUtils.IsEmpty(subEntryValues))
                {
                    ids.AddRange(subEntryValues);
                }
            }
            else
            {
                Orm.DataEntity.DynamicObjectCollection dataCollection = GetEntryDynamicObjects(field.Entity);
                if (dataCollection != null)
                {
                    foreach (Orm.DataEntity.DynamicObject datum in dataCollection)
                    {
                        ids.Add(GetRawValue(field, datum, "").ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Walks exactly one parent level. Each parent entry row's sub-entry collection is visited,
        /// and each non-blank value is kept as a string. Any missing entity, entry name or
        /// collection gives an empty list, not null.
        /// </summary>
        private List<string> GetFieldValueBySubEntity(Core.Metadata.FieldElement.Field field, Orm.DataEntity.DynamicObject data)
        {
            List<string> values = new List<string>();
            if (field == null || !(field.Entity is SubEntryEntity))
            {
                return values;
            }
            EntryEntity parentEntity = (field.Entity as SubEntryEntity).ParentEntity;
            if (parentEntity == null)
            {
                return values;
            }
            string parentEntryName = parentEntity.EntryName;
            string subEntryName = field.Entity.EntryName;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(parentEntryName) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(subEntryName))
            {
                return values;
            }
            // The property is checked on the root object but read from data. The only caller
            // passes the root object as data.
            if (_formData != null && _formData.DynamicObjectType.Properties.ContainsKey(parentEntryName))
            {
                Orm.DataEntity.DynamicObjectCollection parentRows = data[parentEntryName] as Orm.DataEntity.DynamicObjectCollection;
                if (ListUtils.IsEmpty(parentRows))
                {
                    return values;
                }
                foreach (Orm.DataEntity.DynamicObject parentRow in parentRows)
                {
                    if (parentRow != null && parentRow.DynamicObjectType.Properties.ContainsKey(subEntryName))
                    {
                        Orm.DataEntity.DynamicObjectCollection subRows = parentRow[subEntryName] as Orm.DataEntity.DynamicObjectCollection;
                        if (!ListUtils.IsEmpty(subRows))
                        {
                            foreach (Orm.DataEntity.DynamicObject subRow in subRows)
                            {
                                if (subRow != null)
                                {
                                    object value = GetRawValue(field.PropertyName, subRow);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
                                    {
                                        values.Add(ObjectUtils.Object2String(value));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return values;
        }

        private bool IsImageFile(Core.Metadata.FieldElement.Field field)
        {
            return field is ImageFileServerField || field is PictureField;
        }

        /// <summary>
        /// Only pictures preloaded by CacheImage are shown. An id that is not cached, or cached as
        /// null, leaves the cell empty.
        /// </summary>
        private void FillImageFileValueInfo(object rawValue, string propertyKey, CellValueInfo valueInfo)
        {
            if (rawValue == null)
            {
                return;
            }
            string fieldValue = rawValue.ToString();
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                return;
            }
            if (PictureCache.ContainsKey(fieldValue) && PictureCache[fieldValue] != null)
            {
                FillImageValueInfo(PictureCache[fieldValue], propertyKey, valueInfo);
            }
        }

        /// <summary>
        /// DataFormat carries the automatic picture-size flag as "True" or "False". First choice is
        /// a boolean propertyKey, then a boolean first PropertyKey2. Otherwise the default is
        /// "False" when exporting and "True" for printing.
        /// </summary>
        private void FillImageValueInfo(object rawValue, string propertyKey, CellValueInfo valueInfo)
        {
            valueInfo.Value = rawValue;
            bool autoPicSize = true;
            // PropertyKey为是否自动调整图片大小
            if (Boolean.TryParse(propertyKey, out autoPicSize))
            {
                valueInfo.DataFormat = autoPicSize.ToString();
            }
            else
            {
                FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
                if (cellInfo != null && cellInfo.PropertyKey2.Count > 0)
                {
                    if (Boolean.TryParse(cellInfo.PropertyKey2[0], out autoPicSize))
                    {
                        valueInfo.DataFormat = autoPicSize.ToString();
                    }
                    else if (IsForExportAction)
                    {
                        valueInfo.DataFormat = false.ToString();
                    }
                    else
                    {
                        valueInfo.DataFormat = true.ToString();
                    }
                }
                else if (IsForExportAction)
                {
                    valueInfo.DataFormat = false.ToString();
                }
                else
                {
                    valueInfo.DataFormat = true.ToString();
                }
            }
        }

        /// <summary>
        /// The symbol argument is the cell's property key and is used as a literal prefix in the
        /// number format. A null raw value converts to 0.
        /// </summary>
        private void FillDecimalValueInfo(DecimalField field, string symbol, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            decimal val = Convert.ToDecimal(this.GetRawValue(field, entityData, 0));
            // A zero value stays empty unless the field is set to show zeros. In that case no
            // DataFormat is set either.
            if (Convert.ToDouble(val) == 0 && !field.IsZeroShow())
            {
                return;
            }
            // Starts from the field's own scale. A control field (read from the same row when it
            // shares the entity, else from the head) can override it with the referenced record's
            // Precision, AmountDigits or PriceDigits.
            int scale = field.FieldScale;

            Core.Metadata.FieldElement.Field controlField = field.ControlField;
            if (controlField != null)
            {
                //取的对应动态对象
                Orm.DataEntity.DynamicObject dataEntity = null;
                if (StringUtils.EqualsIgnoreCase(controlField.EntityKey, field.EntityKey))
                {
                    dataEntity = this.GetRawValue(controlField, entityData) as Orm.DataEntity.DynamicObject;
                }
                else
                {
                    dataEntity = this.GetRawValue(controlField, _formData) as Orm.DataEntity.DynamicObject;
                }

                if (dataEntity != null)
                {
                    //单价、金额、数量
                    string propertyName = "";
                    // A quantity field without IsControlPrecision keeps its own scale. Amount
                    // fields use AmountDigits, and every other decimal uses PriceDigits.
                    if (field is QtyField)
                    {
                        if ((field as QtyField).IsControlPrecision)
                        {
                            propertyName = "Precision";
                        }
                    }
                    else if (field is AmountField)
                    {
                        propertyName = "AmountDigits";
                    }
                    else
                    {
                        propertyName = "PriceDigits";
                    }
                    if (propertyName != "")
                    {
                        scale = Convert.ToInt32(this.GetRawValue(propertyName, dataEntity, scale));
                    }
                }
            }
            if (field.DisplayByReallyPrecision && scale > 0)
            {
                // Trailing zeros are removed from the scale. Example: 12.5 with scale 4 is written
                // "12.5000", the fraction "5000" has three trailing zeros, so the scale becomes 1.
                string foo = val.ToString("F" + scale).ToString().Split('.')[1];
                scale -= (foo.Length - foo.TrimEnd('0').Length);
            }
            valueInfo.Value = val;
            // Builds a grouped format with the chosen number of decimals. Scale 2 gives "#,##0.00"
            // and scale 0 gives "#,##0", each prefixed by the property key.
            valueInfo.DataFormat = string.Format("{0}#,##{1}", symbol, 0.0.ToString("F" + scale));
        }

        private void FillRelatedFlexGroupValueInfo(RelatedFlexGroupField field, int lcid, Orm.DataEntity.DynamicObject groupValue, DynamicObject entityData, CellValueInfo valueInfo)
        {
            if (field == null || groupValue == null)
            {
                return;
            }
            FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
            // When the property key names no flex field and there is no second key, all flex parts
            // are merged into one string. Otherwise the keys name one flex field and, optionally,
            // one property inside it.
            if (GetFlexField(field, cellInfo.PropertyKey) == null && cellInfo.PropertyKey2.Count == 0)
            {
                valueInfo.Value = GetRelatedFlexGroupMergeValue(field, cellInfo.PropertyKey, lcid, groupValue, entityData);
            }
            else
            {
                List<string> keys = cellInfo.PropertyKey2.Select(p => p).ToList();
                if (!string.IsNullOrWhiteSpace(cellInfo.PropertyKey))
                {
                    keys.Insert(0, cellInfo.PropertyKey);
                }
                valueInfo.Value = GetRelatedFlexGroupSingleValue(field, keys, lcid, groupValue);
            }
        }

        private string GetRelatedFlexGroupSingleValue(RelatedFlexGroupField field, List<string> keys, int lcid, Orm.DataEntity.DynamicObject groupValue)
        {
            // keys[0] is the flex field key and keys[1], if present, the property to show inside
            // it. The display style and separator come from the field's BDFlexType.
            string flexKey = keys[0];
            string keyInFlex = keys.Count > 1 ? keys[1] : "";
            Core.Metadata.FieldElement.Field flexField = GetFlexField(field, flexKey);
            return GetFlexFieldValue(flexField, keyInFlex, lcid, groupValue, field.BDFlexType.DisplayNameSpecies, field.BDFlexType.Separator);
        }

        private string GetRelatedFlexGroupSingleValue(RelatedFlexGroupField field, string keys, string propertyKey, int lcid, Orm.DataEntity.DynamicObject groupValue)
        {
            return GetRelatedFlexGroupSingleValue(field, new List<string>() { keys, propertyKey }, lcid, groupValue);
        }

        private string GetFlexFieldValue(Core.Metadata.FieldElement.Field flexField, string propertyKey, int lcid, Orm.DataEntity.DynamicObject groupValue, EnumDisplayNameSpecies displayNameSpecies, string separator)
        {
            if (groupValue == null)
            {
                return "";
            }
            // A base-data flex part is rendered as name and/or number. Any other part is its
            // stored value trimmed, or "" when absent.
            if (flexField is BaseDataField)
            {
                Orm.DataEntity.DynamicObject fieldValue = this.GetRawValue(flexField, groupValue) as Orm.DataEntity.DynamicObject;
                return this.GetFlexBaseDataValue(flexField as BaseDataField, propertyKey, lcid, fieldValue, displayNameSpecies, separator);
            }
            else
            {
                return this.GetRawValue(flexField, groupValue, "").ToString().Trim();
            }
        }

        private string GetFlexBaseDataValue(BaseDataField bd, string propertyKey, int lcid, Orm.DataEntity.DynamicObject fieldValue, EnumDisplayNameSpecies displayNameSpecies, string separator)
        {
            string name = string.Empty;
            string number = string.Empty;
            // Name and number are always read first, because the empty-key case below combines
            // them.
            if (bd.NameProperty != null)
            {
                name = this.GetBaseDataPropertyValue(bd, bd.NameProperty.Key, "", lcid, fieldValue).ToString();
            }
            if (bd.NumberProperty != null)
            {
                number = this.GetBaseDataPropertyValue(bd, bd.NumberProperty.Key, "", lcid, fieldValue).ToString();
            }
            propertyKey = propertyKey == null ? "" : propertyKey;
            // "FNumber"/"DetailCode" return the number and "FName"/"DetailName" return the name,
            // ignoring case. "TypeAndName" switches to the full style with an empty key.
            if (propertyKey.Equals("FNumber", StringComparison.OrdinalIgnoreCase) || propertyKey.Equals("DetailCode", StringComparison.OrdinalIgnoreCase))
            {
                return number;
            }
            else if (propertyKey.Equals("FName", StringComparison.OrdinalIgnoreCase) || propertyKey.Equals("DetailName", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
            else if (propertyKey.Equals("TypeAndName", StringComparison.OrdinalIgnoreCase))
            {
                propertyKey = "";
                displayNameSpecies = EnumDisplayNameSpecies.Full;
            }
            if (string.IsNullOrWhiteSpace(propertyKey))
            {
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(number))
                {
                    return "";
                }

                // With no key, the style decides. For number "01" and name "Red": Number gives
                // "01", NumberAndName gives "01/Red", and Full gives "<field name>:Red". Any other
                // style gives "".
                switch (displayNameSpecies)
                {
                    case EnumDisplayNameSpecies.Number:
                        return number;
                    case EnumDisplayNameSpecies.Name:
                        return name;
                    case EnumDisplayNameSpecies.NumberAndName:
                        return string.Format("{0}/{1}", number, name);
                    case EnumDisplayNameSpecies.Full:
                        return string.Format("{0}:{1}", GetMultiLangFieldValue(bd.Name, lcid), name);
                    default:
                        return "";
                }
            }

            // Any other key is read as that property of the referenced record.
            return this.GetBaseDataPropertyValue(bd, propertyKey, "", lcid, fieldValue).ToString();
        }

        /// <summary>
        /// Fills a throw-away value info that has no FieldCellInfo, so no cell parameters run. A
        /// null result becomes "", so callers can call ToString safely.
        /// </summary>
        private object GetBaseDataPropertyValue(BaseDataField bd, string propertyKey, string propertKey2, int lcid, Orm.DataEntity.DynamicObject fieldValue)
        {
            CellValueInfo valueInfo = CreateEmptyValueInfo();
            FillBasePropertyValueInfo(bd, propertyKey, propertKey2, lcid, fieldValue, valueInfo);
            if (valueInfo.Value != null)
            {
                return valueInfo.Value;
            }
            return "";
        }

        private Core.Metadata.FieldElement.Field GetFlexField(RelatedFlexGroupField field, string flexKey)
        {
            // Runs a case-insensitive key lookup in each entry's field list of the related flex
            // metadata. The first entry's lookup result is returned, or null when there are no
            // entries.
            IEnumerable<Core.Metadata.FieldElement.Field> fields = field.RelateFlexBusinessInfo.Entrys.Select(e => e.Fields).Select(f => f.Find(e => e.Key.Equals(flexKey, StringComparison.OrdinalIgnoreCase)));
            return fields.FirstOrDefault();
        }

        /// <summary>
        /// Renders each flex part in display order and joins the non-blank results with the flex
        /// type's separator.
        /// </summary>
        private string GetRelatedFlexGroupMergeValue(RelatedFlexGroupField field, string propertyKey, int lcid, Orm.DataEntity.DynamicObject groupValue, Orm.DataEntity.DynamicObject entityData)
        {
            List<string> mergeValue = new List<string>();
            List<string> flexKeys = GetRelatedFlexGroupFieldsInOrder(field, entityData);
            foreach (string flexKey in flexKeys)
            {
                mergeValue.Add(GetRelatedFlexGroupSingleValue(field, flexKey, propertyKey, lcid, groupValue));
            }
            return string.Join(field.BDFlexType.Separator, mergeValue.FindAll(e => !string.IsNullOrWhiteSpace(e)));
        }

        /// <summary>
        /// The base order comes from the layout sorted by tab index, or from the field list when
        /// there is no layout. The referenced base data's own flex sequence is then put first.
        /// </summary>
        private List<string> GetRelatedFlexGroupFieldsInOrder(RelatedFlexGroupField field, Orm.DataEntity.DynamicObject entityData)
        {
            List<string> order = new List<string>();
            RelatedFlexGroupFieldAppearance fieldAppearance = Metadata.GetLayoutInfo().GetFieldAppearance(field.Key) as RelatedFlexGroupFieldAppearance;
            if (fieldAppearance != null)
            {
                List<FieldAppearance> appearances = fieldAppearance.RelateFlexLayoutInfo.GetFieldAppearances().OrderBy(p => p.Tabindex).ToList();
                foreach (FieldAppearance fieldAppearanc in appearances)
                {
                    order.Add(fieldAppearanc.Key);
                }
            }
            else
            {
                List<Core.Metadata.FieldElement.Field> fieldList = field.RelateFlexBusinessInfo.GetFieldList();
                foreach (Core.Metadata.FieldElement.Field flds in fieldList)
                {
                    order.Add(flds.Key);
                }
            }
            Core.Metadata.FieldElement.Field fae = Metadata.BusinessInfo.GetField(field.RelatedBaseDataFlexGroupField);
            if (fae != null)
            {
                Orm.DataEntity.DynamicObject fargeBaseDataObj = DynamicObjectUtils.Contains(entityData, fae.PropertyName) ? entityData[fae.PropertyName] as Orm.DataEntity.DynamicObject : null;
                List<string> sortList = FlexValueDisplayOrder(fargeBaseDataObj);
                if (sortList.Count > 0)
                {
                    // Union keeps the sort list first and removes duplicates. Example: sortList
                    // [FF9, FF7] and order [FF7, FF8] give [FF9, FF7, FF8].
                    order = sortList.Union(order).ToList();
                }
            }
            return order;
        }

        private List<string> FlexValueDisplayOrder(Orm.DataEntity.DynamicObject fargeBaseDataObj)
        {
            List<string> seqKeys = new List<string>();
            if (fargeBaseDataObj != null && DynamicObjectUtils.Contains(fargeBaseDataObj, "StockFlexItem"))
            {
                Orm.DataEntity.DynamicObjectCollection subSet = (Orm.DataEntity.DynamicObjectCollection)fargeBaseDataObj["StockFlexItem"];
                // Sorts the StockFlexItem collection of the referenced object in place by Seq
                // before the keys are read. Each key is "FF" followed by the FlexId_Id value.
                subSet.Sort(p => p["Seq"]);
                foreach (Orm.DataEntity.DynamicObject entryRow in subSet)
                {
                    string key = string.Format("FF{0}", Convert.ToString(entryRow["FlexId_Id"]));
                    seqKeys.Add(key);
                }
            }
            return seqKeys;
        }

        private void FillAmountDisplayValueInfo(AmountDisplayField field, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            // The control field's value, as a string ("" when absent), is passed with the field's
            // UpperStyle to the number-format translator.
            FillAmountDisplayValueInfo(this.GetRawValue(field.ControlField, entityData, "").ToString(), field.UpperStyle, valueInfo);
        }

        private void FillAmountDisplayValueInfo(string value, string type, CellValueInfo valueInfo)
        {
            Kingdee.BOS.NumFormatTran.FormatTranslate ft = new Kingdee.BOS.NumFormatTran.FormatTranslate();
            ft.Resource = value;
            ft.Type = type;
            valueInfo.Value = FormatTranslateUtil.Translate(ft);
        }

        private void FillMulComboValueInfo(MulComboField field, int lcid, object rawValue, CellValueInfo valueInfo)
        {
            if (rawValue != null)
            {
                // The stored value is a comma-separated list of item values. Empty parts are
                // dropped, each remaining part is mapped like a single combo, and the texts are
                // joined with commas.
                string[] textSplits = rawValue.ToString().Split(",".ToArray(), StringSplitOptions.RemoveEmptyEntries);
                List<CellValueInfo> valueInfos = new List<CellValueInfo>();
                foreach (string textSplit in textSplits)
                {
                    CellValueInfo info = this.CreateEmptyValueInfo();
                    this.FillComboValueInfo(field, lcid, textSplit, info);
                    valueInfos.Add(info);
                }
                {
                    IEnumerable<string> itemValues = valueInfos.Where(i => i != null && i.Value != null).Select(i => i.Value.ToString());
                    valueInfo.Value = string.Join(",", itemValues);
                }
            }
        }

        /// <summary>
        /// Returns defValue when the object is null, the property is missing, or the value is null.
        /// Non-blank values of simple string properties have control characters removed.
        /// </summary>
        private object GetRawValue(string propertyName, Orm.DataEntity.DynamicObject entityData, object defValue = null)
        {
            object realValue = null;
            bool isStrType = false;
            if (entityData != null && entityData.DynamicObjectType.Properties.ContainsKey(propertyName))
            {
                realValue = entityData[propertyName];
                Orm.Metadata.DataEntity.DynamicProperty metaData = entityData.DynamicObjectType.Properties[propertyName];
                if (metaData is Orm.Metadata.DataEntity.ISimpleProperty && metaData.PropertyType == typeof(string))
                {
                    isStrType = true;
                }
            }
            if (realValue == null)
            {
                realValue = defValue;
            }
            if (isStrType && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(realValue))
            {
                realValue = RegexUtil.RemoveControlChars(realValue.ToString());
            }
            return realValue;
        }

        private object GetRawValue(Core.Metadata.FieldElement.Field field, Orm.DataEntity.DynamicObject entityData, object defValue = null, int depth = 1)
        {
            if (field == null)
            {
                return defValue;
            }
            object realValue = null;
            if (entityData != null)
            {
                // A sub-head field read from an object of another type is read from the first row
                // of that sub-head's collection under the object. With no rows, defValue is
                // returned.
                if (field.Entity is SubHeadEntity && !entityData.DynamicObjectType.Name.Equals(field.Entity.DynamicObjectType.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (entityData.DynamicObjectType.Properties.ContainsKey(field.Entity.DynamicProperty.Name))
                    {
                        Orm.DataEntity.DynamicObjectCollection collection = entityData[field.Entity.DynamicProperty.Name] as Orm.DataEntity.DynamicObjectCollection;
                        if (collection != null && collection.Count > 0)
                        {
                            int i = depth;
                            // The recursion depth is counted through RecursionLimitUtils, with a
                            // limit of 100 nested calls.
                            RecursionLimitUtils.Run(ref i, 100, "FormDataHandler.GetRawValue");
                            realValue = GetRawValue(field, collection[0], null, i);
                        }
                    }
                }
                else
                {
                    realValue = GetRawValue(field.PropertyName, entityData);
                }
            }
            if (realValue == null)
            {
                realValue = defValue;
            }
            return realValue;
        }

        private void FillMulBaseDataValueInfo(BaseDataField field, string propertyKey, int lcid, Orm.DataEntity.DynamicObjectCollection datas, CellValueInfo valueInfo)
        {
            // Nothing is shown when there are no rows, no lookup form, or neither a property key
            // nor a display field name. A blank key falls back to SrcDisplayFieldName.
            if (datas == null || datas.Count == 0 || field.LookUpObject == null)
            {
                return;
            }
            else if (string.IsNullOrWhiteSpace(propertyKey) && string.IsNullOrWhiteSpace(field.SrcDisplayFieldName))
            {
                return;
            }
            else if (string.IsNullOrWhiteSpace(propertyKey))
            {
                propertyKey = field.SrcDisplayFieldName;
            }

            Core.Metadata.FieldElement.Field refField = GetBaseDataRefField(field, propertyKey);
            if (refField == null)
            {
                return;
            }

            //存放基础资料对应的字段属性集合
            List<CellValueInfo> baseDataFldValues = new List<CellValueInfo>();

            // Each row holds the referenced record under the field's own property name. The chosen
            // property is rendered from that record, and non-null results are joined with ";".
            foreach (Orm.DataEntity.DynamicObject data in datas)
            {
                CellValueInfo baseDataFldValue = CreateEmptyValueInfo();
                FillCellValueInfo(refField, "", lcid, GetRawValue(field, data) as Orm.DataEntity.DynamicObject, baseDataFldValue);
                baseDataFldValues.Add(baseDataFldValue);
            }

            {
                IEnumerable<string> itemValues = baseDataFldValues.Where(v => v != null && v.Value != null).Select(v => v.Value.ToString());
                valueInfo.Value = string.Join(";", itemValues);
            }
        }

        private void FillIntegerValueInfo(IntegerField field, object rawValue, CellValueInfo valueInfo)
        {
            valueInfo.Value = rawValue;
            // A null value converts to 0. A print-count field shows the stored count plus one, so
            // a bill never printed shows 1.
            int value = Convert.ToInt32(rawValue);
            if (field is PrintTimesField)
            {
                value++; // 打印次数再加1
                valueInfo.Value = value;
            }
            // A zero result is cleared unless the field is set to show zeros.
            if (value == 0 && !field.IsZeroShow())
            {
                valueInfo.Value = null;
            }
        }

        private void FillLargeTextValueInfo(Core.Metadata.FieldElement.Field field, string propertyKey, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            // Without a property key, the stored text is used. With a key, the bytes in
            // "<PropertyName>_<key>" are decoded as UTF-8, and an empty or missing value leaves
            // the cell empty.
            if (string.IsNullOrWhiteSpace(propertyKey))
            {
                valueInfo.Value = GetRawValue(field, entityData);
                return;
            }
            // 获取备注的表备注对应字段
            byte[] noteBytes = GetRawValue($"{field.PropertyName}_{propertyKey}", entityData) as byte[];
            if (noteBytes != null && noteBytes.Length > 0)
            {
                valueInfo.Value = Encoding.UTF8.GetString(noteBytes); // 获取备注
            }
        }

        private void FillCheckBoxValueInfo(object rawValue, CellValueInfo valueInfo)
        {
            // Null and false both show the unchecked box.
            if (rawValue != null && Convert.ToBoolean(rawValue))
            {
                valueInfo.Value = "☑";
            }
            else
            {
                valueInfo.Value = "□";
            }
        }

        private void FillBaseDataTextValueInfo(int ipModel, BaseDataField bdtField, string propertyKey, int lcid, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            int iIDValue = Convert.ToInt32(this.GetRawValue(string.Format("{0}_{1}", bdtField.PropertyName, "Id"), entityData));
            string strTextValue = this.GetRawValue(string.Format("{0}_{1}", bdtField.PropertyName, "Text"), entityData, "").ToString();
            Orm.DataEntity.DynamicObject rawBDValue = this.GetRawValue(bdtField, entityData) as Orm.DataEntity.DynamicObject;
            // Input model 0 renders the linked base-data record by its display field. Models 1 and
            // 2 show the stored text property "<PropertyName>_Text". Any other model leaves the
            // cell empty.
            switch (ipModel)
            {
                case 0:  // 同基础资料类型
                    {
                        FillBaseDataValueInfo(bdtField, "", lcid, rawBDValue, valueInfo);
                        break;
                    }
                case 1:  //基础资料编码
                case 2:  //基础资料名称
                    {
                        valueInfo.Value = strTextValue;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void FillBasePropertyValueInfo(BasePropertyField bp, string propertyKey2, int lcid, Orm.DataEntity.DynamicObject entityData, CellValueInfo valueInfo)
        {
            // The property's base-data record is taken from the current row through the control
            // field. The source field is then rendered from that record as if it were a row.
            BaseDataField bdField = bp.ControlField as BaseDataField;

            if (bp.SourceField is ImageField)
            {
                // An image source is checked for permission against the base-data record, not the
                // bill row. It may be taken from the master record by GetImageValueForOrgBD.
                if (!HasFieldPermission(bp.SourceField, GetRawValue(bdField, entityData) as Orm.DataEntity.DynamicObject))
                {
                    valueInfo.Value = "***";
                    return;
                }
                this.FillImageValueInfo(
                    GetImageValueForOrgBD(GetRawValue(bdField, entityData) as Orm.DataEntity.DynamicObject, bp.SourceField, bdField),
                    propertyKey2,
                    valueInfo);
                return;
            }

            FillCellValueInfo(bp.SourceField, propertyKey2, lcid, GetRawValue(bdField, entityData) as Orm.DataEntity.DynamicObject, valueInfo);
        }

        private void FillBaseDataValueInfo(BaseDataField bdField, string propertyKey, int lcid, Orm.DataEntity.DynamicObject rawBdData, CellValueInfo valueInfo)
        {
            if (rawBdData == null)
            {
                return;
            }
            // The first PropertyKey2 entry is passed down as the property key of the referenced
            // field, for example an image size flag.
            FieldCellInfo cellInfo = valueInfo.CellInfo as FieldCellInfo;
            string propertyKey2 = "";
            if (cellInfo != null && cellInfo.PropertyKey2.Count > 0)
            {
                propertyKey2 = cellInfo.PropertyKey2[0];
            }

            // With no property key, an assistant field shows its localized Name. Other base data
            // falls back to the field's SrcDisplayFieldName.
            if (string.IsNullOrWhiteSpace(propertyKey))
            {
                // 辅助字段
                if (bdField is AssistantField && rawBdData != null && DynamicObjectUtils.Contains(rawBdData, "Name"))
                {
                    valueInfo.Value = GetMultiLangFieldValue(rawBdData["Name"] as LocaleValue, lcid);
                    return;
                }
                propertyKey = bdField.SrcDisplayFieldName;
            }
            FillBasePropertyValueInfo(bdField, propertyKey, propertyKey2, lcid, rawBdData, valueInfo);
        }

        /// <summary>
        /// 填充下拉
        /// </summary>
        /// <param name="cbField">下拉字段</param>
        /// <param name="rawValue">下拉值</param>
        /// <param name="valueInfo">单元格值</param>
        private void FillComboValueInfo(ComboField cbField, int lcid, object rawValue, CellValueInfo valueInfo)
        {
            if (rawValue == null) return;
            string itemValue = "";
            // Bill-status fields use their status names. Other combos use the enum item name.
            if (cbField is BillStatusField)
            {
                itemValue = (cbField as BillStatusField).GetStatusName(rawValue);
            }
            else
            {
                itemValue = cbField.GetEnumItemName(rawValue);
            }
            if (string.IsNullOrWhiteSpace(itemValue)) //如果下拉没有配置项目映射
            {
                itemValue = rawValue.ToString(); // 用原始值
            }
            valueInfo.Value = itemValue;
        }

        /// <summary>
        /// Entry rows are read from the root object by the entity's property name. A missing
        /// property gives null.
        /// </summary>
        public Orm.DataEntity.DynamicObjectCollection GetEntryDynamicObjects(Entity e)
        {
            return GetRawValue(e.DynamicProperty.Name, _formData) as Orm.DataEntity.DynamicObjectCollection;
        }

        private void FillDateTimeValueInfo(Core.Metadata.FieldElement.Field field, object rawValue, CellValueInfo valueInfo)
        {
            valueInfo.Value = rawValue;
            if (field is TimeField)
            {
                valueInfo.DataFormat = "HH:mm:ss";
            }
            else if (field is DateField)
            {
                valueInfo.DataFormat = "yyyy/MM/dd";
            }
            else if (field is DateTimeField)
            {
                valueInfo.DataFormat = "yyyy/MM/dd HH:mm:ss";
            }
            // Default formats are used first: time, date, or date-time. A display format string
            // set in the layout replaces them.
            FieldAppearance layoutFld = Metadata.GetLayoutInfo().GetFieldAppearance(field.Key);
            if (layoutFld != null && !string.IsNullOrWhiteSpace(layoutFld.DisplayFormatString))
            {
                valueInfo.DataFormat = layoutFld.DisplayFormatString;
            }
        }

        private void FillBasePropertyValueInfo(BaseDataField bdField, string propertyKey, string propertyKey2, int lcid, Orm.DataEntity.DynamicObject rawBdValue, CellValueInfo propValueInfo)
        {
            // No lookup form or a blank property key leaves the cell untouched.
            if (bdField.LookUpObject == null || string.IsNullOrWhiteSpace(propertyKey))
            {
                return;
            }
            Core.Metadata.FieldElement.Field refField = GetBaseDataRefField(bdField, propertyKey);
            // An unknown property shows the cell's full key. A value info without cell info gets
            // null.
            if (refField == null)
            {
                if (propValueInfo.CellInfo == null)
                {
                    propValueInfo.Value = null;
                    return;
                }
                propValueInfo.Value = propValueInfo.CellInfo.FullKey;
                return;
            }
            // A property inside a sub-entry of the base data gathers, for each parent entry row,
            // that sub-entry's values joined by commas, then joins those groups by commas.
            if (refField.Entity is SubEntryEntity)
            {
                string parentEntityKey = (refField.Entity as SubEntryEntity).ParentEntity.DynamicProperty.Name;
                Orm.DataEntity.DynamicObjectCollection parentDatas = this.GetRawValue(parentEntityKey, rawBdValue) as Orm.DataEntity.DynamicObjectCollection;
                if (parentDatas != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Orm.DataEntity.DynamicObject data in parentDatas)
                    {
                        Orm.DataEntity.DynamicObjectCollection entryDatas = GetRawValue(refField.Entity.DynamicProperty.Name, data) as Orm.DataEntity.DynamicObjectCollection;
                        string strVal = GetEntryFieldAllStringValue(refField, lcid, entryDatas);
                        if (strVal != null)
                        {
                            sb.Append(strVal).Append(",");
                        }
                    }
                    if (sb.Length > 0)
                    {
                        propValueInfo.Value = sb.Remove(sb.Length - 1, 1).ToString();
                    }
                }
            }
            else if (refField.Entity is EntryEntity)
            {
                // A property inside an entry of the base data becomes the comma-joined values of
                // all its rows, or null when there are none.
                Orm.DataEntity.DynamicObjectCollection entryDatas = this.GetRawValue(refField.Entity.DynamicProperty.Name, rawBdValue) as Orm.DataEntity.DynamicObjectCollection;
                propValueInfo.Value = this.GetEntryFieldAllStringValue(refField, lcid, entryDatas);
            }
            else if (refField is ImageField)
            {
                // Image properties are checked for permission on the base-data record, and a
                // non-null master record's image may stand in for an empty one.
                if (!HasFieldPermission(refField, rawBdValue))
                {
                    propValueInfo.Value = "***";
                    return;
                }
                FillImageValueInfo(
                    GetImageValueForOrgBD(rawBdValue, refField, bdField),
                    propertyKey2,
                    propValueInfo);
            }
            else
            {
                // Any other property is rendered by the general dispatch, using the base-data
                // record as the row.
                this.FillCellValueInfo(refField, propertyKey2, lcid, rawBdValue, propValueInfo);
            }
        }

        /// <summary>
        /// For a record whose "msterID" is set and differs from its primary key, and whose image is
        /// empty, the master record's image is written into the record's image property.
        /// </summary>
        private void FillImageValueForOrgBD(Orm.DataEntity.DynamicObject bdValue, Core.Metadata.FieldElement.Field imgField)
        {
            if (bdValue == null || imgField == null)
            {
                return;
            }
            string mstIdPropName = "msterID";
            object masterId = GetRawValue(mstIdPropName, bdValue);
            object pkValue = GetRawValue(bdValue.DynamicObjectType.PrimaryKey.Name, bdValue);

            if (!masterId.IsNullOrEmptyOrWhiteSpace() && !StringUtils.EqualsIgnoreCase(masterId.GetString(), pkValue.GetString()))
            {
                object imgValue = this.GetRawValue(imgField, bdValue);
                if (imgValue == null)
                {
                    Orm.Metadata.DataEntity.DynamicProperty imgDynamicProperty;
                    if (bdValue.DynamicObjectType.Properties.TryGetValue(imgField.DynamicProperty.Name, out imgDynamicProperty))
                    {
                        imgDynamicProperty.SetValueFast(bdValue, this.GetMasterImgValue(bdValue.DynamicObjectType, masterId, imgField));
                    }
                }
            }
        }

        /// <summary>
        /// Same test as FillImageValueForOrgBD, but the master record's image is returned rather
        /// than written into the record. Otherwise the record's own image value is returned.
        /// </summary>
        private object GetImageValueForOrgBD(Orm.DataEntity.DynamicObject bdValue, Core.Metadata.FieldElement.Field imgField, BaseDataField bdField)
        {
            if (bdValue == null || imgField == null)
            {
                return null;
            }
            string mstIdPropName = "msterID";
            object masterId = GetRawValue(mstIdPropName, bdValue);
            object pkValue = GetRawValue(bdValue.DynamicObjectType.PrimaryKey.Name, bdValue);

            if (!masterId.IsNullOrEmptyOrWhiteSpace() && !StringUtils.EqualsIgnoreCase(masterId.GetString(), pkValue.GetString()))
            {
                object imgValue = this.GetRawValue(imgField, bdValue);
                if (imgValue == null)
                {
                    Orm.Metadata.DataEntity.DynamicProperty imgDynamicProperty;
                    if (bdValue.DynamicObjectType.Properties.TryGetValue(imgField.DynamicProperty.Name, out imgDynamicProperty))
                    {
                        return this.GetMasterImgValue(bdValue.DynamicObjectType, masterId, imgField);
                    }
                }
            }

            return this.GetRawValue(imgField, bdValue);
        }

        private byte[] GetMasterImgValue(Orm.Metadata.DataEntity.DynamicObjectType type, object masterId, Core.Metadata.FieldElement.Field imgField)
        {
            if (type == null || masterId == null || imgField == null)
            {
                return null;
            }

            // Cached per type, image field and master id. A null image is stored as well, so a
            // master record is loaded at most once per key.
            string key = $"{type.Name}_{imgField.Key}_{masterId}";
            byte[] imgByte;
            if (!this.PictureCache.TryGetValue(key, out imgByte))
            {
                Orm.DataEntity.DynamicObject[] masterObjs = _dataProvider.GetBusinessData(new[] { masterId }, type);
                if (masterObjs != null && masterObjs.Count() > 0)
                {
                    Orm.DataEntity.DynamicObject refObject = masterObjs[0];
                    imgByte = this.GetRawValue(imgField, refObject) as byte[];
                    this.PictureCache[key] = imgByte;
                }
            }
            return imgByte;
        }

        /// <summary>
        /// Renders the field for every row with a fresh cell info for its key and joins the
        /// non-null texts with commas. No rows or no values give null, not "".
        /// </summary>
        private string GetEntryFieldAllStringValue(Core.Metadata.FieldElement.Field field, int lcid, Orm.DataEntity.DynamicObjectCollection entryDatas)
        {
            string valueString = null;
            if (field != null && entryDatas != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (Orm.DataEntity.DynamicObject entryData in entryDatas)
                {
                    CellValueInfo valInf = new CellValueInfo();
                    valInf.CellInfo = new FieldCellInfo(field.Key, "", 0, 0, 0);
                    FillCellValueInfo(field, "", lcid, entryData, valInf);
                    if (valInf.Value != null)
                    {
                        sb.Append(valInf.Value.ToString());
                        sb.Append(",");
                    }
                }
                if (sb.Length > 0)
                {
                    return sb.Remove(sb.Length - 1, 1).ToString();
                }
            }
            return valueString;
        }

        /// <summary>
        /// 填充基础资料【名称】或【编码】按钮对应的属性值
        /// </summary>
        private void FillBaseDataNameOrNumberValueInfo(BaseDataField bdField, string propertyKey, int lcid, Orm.DataEntity.DynamicObject rawBdValue, CellValueInfo valueInfo)
        {
            // The property name is resolved through the base-data field. Localized values use the
            // LCID's text, and other values are used as they are.
            object refPropertyValue = this.GetRawValue(bdField.GetRefPropertyNameByKey(propertyKey), rawBdValue);
            if (refPropertyValue != null)
            {
                if (refPropertyValue is LocaleValue)
                {
                    valueInfo.Value = GetMultiLangFieldValue(refPropertyValue as LocaleValue, lcid);
                }
                else
                {
                    valueInfo.Value = refPropertyValue;
                }
            }
        }

        /// <summary>
        /// 获取基础资料属性对应的字段
        /// </summary>
        /// <param name="bdField">基础资料字段</param>
        /// <param name="propertyKey">基础资料字段属性</param>
        private Core.Metadata.FieldElement.Field GetBaseDataRefField(BaseDataField bdField, string propertyKey)
        {
            // The lookup ignores case, because the cached dictionary was built with a
            // case-insensitive comparer.
            Dictionary<string, Core.Metadata.FieldElement.Field> dictionary = GetBaseDataRefFields(bdField);
            if (dictionary.ContainsKey(propertyKey))
            {
                return dictionary[propertyKey];
            }
            return null;
        }

        private Dictionary<string, Core.Metadata.FieldElement.Field> GetBaseDataRefFields(BaseDataField bdField)
        {
            // Metadata of a lookup form is loaded once per FormId and then served from the shared
            // cache.
            if (!_baseFieldRefFieldsCache.ContainsKey(bdField.LookUpObject.FormId))
            {
                _baseFieldRefFieldsCache[bdField.LookUpObject.FormId] = GetAllRefFieldInBaseData(bdField);
            }
            return _baseFieldRefFieldsCache[bdField.LookUpObject.FormId];
        }

        /// <summary>
        /// 将基础管理中所有关联表单中的所有字段缓存成属性+值的字典
        /// </summary>
        /// <param name="bdField"></param>
        private Dictionary<string, Core.Metadata.FieldElement.Field> GetAllRefFieldInBaseData(BaseDataField bdField)
        {
            FormMetadata frmMeta = _dataProvider.GetFormMetadata(bdField.LookUpObject.FormId, null, true);
            // Keys are compared ignoring case. Two fields whose keys differ only in case would
            // make ToDictionary throw.
            return frmMeta.BusinessInfo.GetFieldList().ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);
        }

        private string GetMultiLangFieldValue(LocaleValue value, int lcid)
        {
            if (value == null)
            {
                return "";
            }
            string locValue;
            // A missing locale falls back to the value's ToString. Blank text becomes "".
            if (!value.TryGetValue(lcid, out locValue))
            {
                locValue = value.ToString();
            }
            if (string.IsNullOrWhiteSpace(locValue))
            {
                return "";
            }
            return locValue;
        }

        public string GetPKValue()
        {
            // The root object's primary-key value as text.
            return GetRawValue(_formData.DynamicObjectType.PrimaryKey.Name, _formData).ToString();
        }

        public string GetPKValue(Orm.DataEntity.DynamicObject data)
        {
            // A row type without a primary key gives an empty string.
            if (data.DynamicObjectType.PrimaryKey == null)
            {
                return String.Empty;
            }
            return GetRawValue(data.DynamicObjectType.PrimaryKey.Name, data).ToString();
        }

        public object GetEntityData(Entity entity)
        {
            // Head and sub-head entities give one object. Sub-entries give all their rows
            // flattened across parents. Other entries give the root's row collection.
            if (entity is HeadEntity || entity is SubHeadEntity)
            {
                return GetHeadDynamicObject(entity.Key);
            }
            else if (entity is SubEntryEntity)
            {
                return GetSubEntryDatasInOne(entity as SubEntryEntity);
            }
            else
            {
                return GetEntryDynamicObjects(entity);
            }
        }

        private Orm.DataEntity.DynamicObjectCollection GetSubEntryDatasInOne(SubEntryEntity subEntry)
        {
            // The flattened rows are built once per sub-entry key and reused.
            if (_subEntryDatasInOne.ContainsKey(subEntry.Key))
            {
                return _subEntryDatasInOne[subEntry.Key];
            }
            List<Orm.DataEntity.DynamicObject> parentDatas = GetParentEntryDatas(new List<Orm.DataEntity.DynamicObject>() { _formData }, subEntry);
            // Rows from every parent row are appended in parent order into one new collection of
            // the sub-entry type.
            Orm.DataEntity.DynamicObjectCollection datas = new Orm.DataEntity.DynamicObjectCollection(subEntry.DynamicObjectType, null);
            foreach (Orm.DataEntity.DynamicObject parentData in parentDatas)
            {
                Orm.DataEntity.DynamicObjectCollection subDatas = parentData[subEntry.DynamicProperty.Name] as Orm.DataEntity.DynamicObjectCollection;
                if (subDatas != null)
                {
                    foreach (Orm.DataEntity.DynamicObject data in subDatas)
                    {
                        datas.Add(data);
                    }
                }
            }
            _subEntryDatasInOne[subEntry.Key] = datas;
            return datas;
        }

        public static List<Orm.DataEntity.DynamicObject> GetParentEntryDatas(List<Orm.DataEntity.DynamicObject> billDatas, EntryEntity entry)
        {
            if (billDatas == null || billDatas.Count == 0)
            {
                return new List<Orm.DataEntity.DynamicObject>();
            }
            else if (entry is SubEntryEntity)
            {
                // 数据顺序：递归，由子单据从最下层往上层获取数据
                EntryEntity parent = (entry as SubEntryEntity).ParentEntity;
                // Collects property names from the sub-entry's parent up to the first entry that
                // is not a sub-entry. The chain is capped at 100 levels, after which an empty list
                // is returned.
                List<string> parentChain = new List<string>();
                int level;
                for (level = 0; level < 100; level++)
                {
                    if (parent is SubEntryEntity)
                    {
                        parentChain.Add(parent.DynamicProperty.Name);
                        parent = (parent as SubEntryEntity).ParentEntity;
                    }
                    else
                    {
                        // 最上级，拿到父单据号
                        parentChain.Add(parent.DynamicProperty.Name);
                        break;
                    }
                }
                if (level >= 100)
                {
                    return new List<Orm.DataEntity.DynamicObject>();
                }

                List<object> foo = new List<object>();
                List<Orm.DataEntity.DynamicObject> parentDatas = new List<Orm.DataEntity.DynamicObject>(billDatas);
                // Walks the chain from the top down. Example: for sub-entry C under sub-entry B
                // under entry A, the chain is [B, A]; A's rows are read from the bills, then B's
                // rows from A's rows, and B's rows are returned as C's parents.
                for (int i = parentChain.Count - 1; i >= 0; i--)
                {
                    foo = parentDatas.Select(d => d[parentChain[i]]).ToList();
                    parentDatas.Clear();
                    foreach (object o in foo)
                    {
                        // A property can hold one object or a row collection. Both are flattened
                        // into the next level's parents.
                        if (o is Orm.DataEntity.DynamicObject)
                        {
                            parentDatas.Add(o as Orm.DataEntity.DynamicObject);
                        }
                        else
                        {
                            parentDatas.AddRange(o as Orm.DataEntity.DynamicObjectCollection);
                        }
                    }
                }
                return parentDatas;
            }
            // For a plain entry, the given bill objects are its parents and are returned
            // unchanged.
            return billDatas;
        }

        public string GetSeq(EntryEntity entryEntity, Orm.DataEntity.DynamicObject data)
        {
            // Entities without a sequence field give "", as do rows with no sequence value.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryEntity.SeqFieldKey))
            {
                return GetRawValue(entryEntity.SeqDynamicProperty.Name, data, "").ToString();
            }
            return "";
        }

        public Orm.DataEntity.DynamicObjectCollection GetSubEntryEntityData(SubEntryEntity subEntry, string parentKey)
        {
            // Finds the parent entry row by primary key, then returns its sub-entry rows, or null
            // when that property is missing.
            Orm.DataEntity.DynamicObject entryEntityData = GetEntryEntityData(subEntry.ParentEntity, parentKey);
            return GetRawValue(subEntry.DynamicObjectType.Name, entryEntityData) as Orm.DataEntity.DynamicObjectCollection;
        }

        public Orm.DataEntity.DynamicObject GetEntryEntityData(EntryEntity entry, string pkValue)
        {
            Orm.DataEntity.DynamicObjectCollection entryDatas = GetEntityData(entry) as Orm.DataEntity.DynamicObjectCollection;
            // First throws when no row's primary key equals pkValue, ignoring case. Callers must
            // pass an existing key.
            return entryDatas.Where(data => StringUtils.EqualsIgnoreCase(GetPKValue(data), pkValue)).ToList().First();
        }

        /// <summary>
        /// 创建空值
        /// </summary>
        /// <returns></returns>
        private CellValueInfo CreateEmptyValueInfo()
        {
            return new CellValueInfo
            {
                CellInfo = new CellInfo("", string.Empty, -1, -1, -1)
            };
        }
    }
}
