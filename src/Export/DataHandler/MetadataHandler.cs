/*
 * Builds per-entity lists of exportable fields from a form's metadata and caches them. It then
 * uses the layout to pick the visible control appearances that make up default head and entry
 * templates. The constructor stores the metadata and fills the cache straight away, so later
 * queries read that cached map rather than re-scanning entities. For SQL reports the fields are
 * not taken from the entities: they are created from the report's SQL data source, with keyword
 * parameters under "FBillHead" and result columns under "FList". The template methods filter the
 * cached fields by layout visibility flags, then order them by tab index and either cap them or
 * narrow them to one container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Report;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    /// <summary>
    /// 元数据处理类
    /// </summary>
    public class MetadataHandler
    {
        /// <summary>
        /// 可导出字段集合
        /// </summary>
        private List<Field> _fieldsCanExport;
        /// <summary>
        /// 项目对应可导出字段
        /// </summary>
        private Dictionary<string, List<Field>> _entityfields;
        /// <summary>
        /// 单据头实体
        /// </summary>
        private Entity _headEntity;
        /// <summary>
        /// 单据元数据
        /// </summary>
        public FormMetadata Metadata { get; set; }
        /// <summary>
        /// 单据元数据业务模型
        /// </summary>
        public BusinessInfo BusinessInfo
        {
            get
            {
                // Every access reads Metadata, so a null Metadata throws here; Metadata is
                // settable, but assigning a new one does not rebuild the cached field lists.
                return Metadata.BusinessInfo;
            }
        }
        /// <summary>
        /// 单据元数据布局信息
        /// </summary>
        public LayoutInfo LayoutInfo
        {
            get
            {
                // GetLayoutInfo is called again on each access, including inside the per-field
                // lambdas of the template methods below.
                return Metadata.GetLayoutInfo();
            }
        }
        /// <summary>
        /// 报表
        /// </summary>
        public bool IsSystemReport
        {
            get
            {
                // IsSystemReport tests ModelTypeId, while IsSqlReport and IsMoveReport test
                // ModelTypeSubId, so the two groups check different properties.
                return Metadata.ModelTypeId == 900;
            }
        }
        /// <summary>
        /// 基础资料
        /// </summary>
        public bool IsBaseData
        {
            get
            {
                return Metadata.ModelTypeId == 400;
            }
        }
        /// <summary>
        /// 单据
        /// </summary>
        public bool IsBill
        {
            get
            {
                return Metadata.ModelTypeId == 100;
            }
        }
        /// <summary>
        /// SQL账表
        /// </summary>
        public bool IsSqlReport
        {
            get
            {
                return Metadata.ModelTypeSubId == 903;
            }
        }
        /// <summary>
        /// 移动账表
        /// </summary>
        public bool IsMoveReport
        {
            get
            {
                return Metadata.ModelTypeSubId == 902;
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="metadata">单据元数据</param>
        public MetadataHandler(FormMetadata metadata)
        {
            // Metadata must be assigned before the scan, because LoadFieldCanExport reaches the
            // entities through BusinessInfo, which reads Metadata.
            Metadata = metadata;
            LoadFieldCanExport();
        }
        /// <summary>
        /// 获取可导出字段
        /// </summary>
        private void LoadFieldCanExport()
        {
            _fieldsCanExport = new List<Field>();
            // Entities with EntityType 2 are skipped, so they get no key in _entityfields and
            // GetTemplateFieldsApByEntityKey returns an empty list for them.
            var entitys = from e in BusinessInfo.Entrys where e.EntityType != 2 select e;
            // Keys are compared ignoring case, so a lookup with "flist" finds the list stored
            // under "FList".
            _entityfields = new Dictionary<string, List<Field>>(StringComparer.OrdinalIgnoreCase);
            foreach (Entity entity in entitys)
            {
                // The template methods dereference _headEntity, so they need a head entity among
                // the scanned entries; if several match, the last one is kept.
                if(entity is HeadEntity)
                      {
                          _headEntity = entity;
                      }
                if (IsSqlReport)
                {
                    // For SQL reports only these two keys get field lists; the argument is true
                    // for the non-head entity, which selects the column fields instead of the
                    // keyword fields.
                    if (entity.Key.EqualsIgnoreCase("FBillHead") || entity.Key.EqualsIgnoreCase("FList"))
                    {
                        // This call throws when the report has no data source, which makes the
                        // constructor fail.
                        var fs = GetSqlReportFieldInner(!(entity is HeadEntity));
                        _entityfields[entity.Key] = fs.ToList();
                        _fieldsCanExport.AddRange(_entityfields[entity.Key]);
                    }
                }
                else
                {
                    // All fields except proxy fields are kept, sorted by the string form of their
                    // localized Name; assigning by key overwrites any earlier list stored under
                    // the same entity key.
                    var fs = entity.Fields.Where(f => FieldCanExport(f)).OrderBy(f => f.Name.ToString());
                    _entityfields[entity.Key] = fs.ToList();
                    _fieldsCanExport.AddRange(_entityfields[entity.Key]);    
                }
            }
        }
        /// <summary>
        /// 可导出
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        private bool FieldCanExport(Field f)
        {
            // ProxyField instances are the only fields this check rejects.
            bool can = !(f is ProxyField);
            return can;
        }
        /// <summary>
        /// 根据当前分录字段出差排序
        /// 去前10个
        /// </summary>
        public List<ControlAppearance> GetEntryTemplateFieldsAppearance()
        {
            List<ControlAppearance> result = new List<ControlAppearance>();
            // The default entry is found by table name: a head table T_X gives T_XEntry, matched
            // ignoring case.
            string tableName = string.Format("{0}Entry",_headEntity.TableName);
            var entrys = from e in BusinessInfo.Entrys where tableName.Equals(e.TableName, StringComparison.OrdinalIgnoreCase) select e;
            var entry = entrys.FirstOrDefault();
            if(IsSystemReport)
            {
                // System reports ignore the table-name match and use the entity keyed "FList",
                // which may be null if none exists.
                entry = BusinessInfo.Entrys.Find(e=>StringUtils.EqualsIgnoreCase(e.Key, "FList"));
            }
            //多分录有默认分录配置分录
            if (entry == null && BusinessInfo.Entrys.Count > 1)
            {
                // Fallback candidates are entry entities that are not sub-entries and have an
                // entry appearance in the layout; the one with the lowest Tabindex wins.
                var entrysCanSel = BusinessInfo.Entrys.Where(e => e is EntryEntity && !(e is SubEntryEntity) && LayoutInfo.GetEntryEntityAppearance(e.Key) != null);
                entry = entrysCanSel.OrderBy(e => LayoutInfo.GetEntryEntityAppearance(e.Key).Tabindex).FirstOrDefault();
                if(entry == null)
                {
                    // If no candidate qualifies, the second entity is taken; the Count > 1 guard
                    // keeps this index in range.
                    entry = BusinessInfo.Entrys[1];
                }
            }
            if (entry != null)
            {
                var apps = GetTemplateFieldsApByEntityKey(entry.Key);
                // Fields are ordered by their control Tabindex, and a field whose appearance
                // lookup fails sorts last through int.MaxValue.
                result = apps.OrderBy(e => { var ap = LayoutInfo.GetControlAppearance(e.Key); if (ap != null) return ap.Tabindex; return int.MaxValue; }).ToList();
                if(!string.IsNullOrWhiteSpace(entry.SeqFieldKey))
                {
                    //加上 序号
                    var ap = new ControlAppearance(entry.SeqFieldKey);
                    ap.Caption = new LocaleValue(ResManager.LoadKDString("序号", "002022030003004", SubSystemType.BOS));
                    ap.EntityKey = entry.Key;
                    // The sequence column is inserted at position 0 after sorting, so it always
                    // leads and counts toward the limit of ten.
                    result.Insert(0, ap);
                }
            }
            //前十个
            if (result.Count > 10)
            {
                // For example, with a sequence column plus 13 fields, the result is the sequence
                // column followed by the first 9 fields.
                return result.Take(10).ToList();
            }
            return result;
        }
        /// <summary>
        /// 根据当前字段出差排序
        /// 取容器和当前最上格子相同的10个
        /// </summary>
        public List<ControlAppearance> GetHeadTemplateFieldsAppearance()
        {
            var result = GetTemplateFieldsApByEntityKey(_headEntity.Key);
            if (result.Count > 0)
            {
                string defaultContainer = "";
                // The head template is narrowed to one container: the bill-number field's
                // container if that field is in the list, otherwise the container of the control
                // with the lowest tab index.
                var fBillNoFld = BusinessInfo.GetBillNoField();
                if (fBillNoFld == null)
                {
                    defaultContainer = GetFirstContainer(result);
                }
                else
                {
                    var fBillNoAp = result.Find(c => c.Key.Equals(fBillNoFld.Key));
                    if (fBillNoAp == null)
                    {
                        defaultContainer = GetFirstContainer(result);
                    }
                    else
                    {
                        defaultContainer = fBillNoAp.Container;
                    }
                }
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(defaultContainer))
                {
                    // Controls with a blank container are dropped, and the match is
                    // case-sensitive; when no container was found, every control is kept.
                    result = result.Where(c => !string.IsNullOrWhiteSpace(c.Container) && c.Container.Equals(defaultContainer)).ToList();
                }
            }
            return result;
        }
        /// <summary>
        /// 得到第一个格子所在的容器名称
        /// </summary>
        /// <param name="ctls"></param>
        /// <returns></returns>
        private string GetFirstContainer(List<ControlAppearance> ctls)
        {
            string key = GetFirstTabIndexFieldKey(ctls);
            // Returns an empty string when the list is empty or the found control has no match.
            var ctl = ctls.Find(c => c.Key.Equals(key));
            if(ctl != null)
            {
                return ctl.Container;
            }
            return "";
        }
        /// <summary>
        /// 得到tabIndex最小的格子
        /// </summary>
        /// <param name="ctls"></param>
        /// <returns></returns>
        private string GetFirstTabIndexFieldKey(List<ControlAppearance> ctls)
        {
            if (ctls.Count <= 0)
            {
                return "";
            }
            // OrderBy is stable, so among controls with equal Tabindex the one earliest in the
            // list is returned.
            return ctls.OrderBy(c => c.Tabindex).FirstOrDefault().Key;
        }
        /// <summary>
        /// 根据实体KEY,获取布局,可显示的格子列表
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<ControlAppearance> GetTemplateFieldsApByEntityKey(string key)
        {
            //单据/基础资料用FormMetadata调用取可用的字段
            List<ControlAppearance> result = new List<ControlAppearance>();
            List<Field> entityfields = null;
            // Keys that the constructor never stored give an empty list, for example entities
            // other than FBillHead and FList on SQL reports.
            if (_entityfields.TryGetValue(key, out entityfields))
            {
                var apps = entityfields.Select(f => LayoutInfo.GetControlAppearance(f.Key));
                // An appearance is kept if the kdgEnable visible extension is set or if Visible
                // contains either template flag; each flag is tested with a bitwise AND that must
                // equal the flag.
                var result1 = apps.Where(i => i != null &&( (i.GetVisibleExtValue(BOSEnums.Enu_VisibleExtIndex.kdgEnable)) || ((i.Visible & FieldVisible.PropFieldsTemplate) == FieldVisible.PropFieldsTemplate) || ((i.Visible & FieldVisible.PropEntryFieldsTemplate) == FieldVisible.PropEntryFieldsTemplate)));
                result = result1.ToList();
            }
            return result;
        }
        /// <summary>
        /// 获取所有可导出的字段
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<Field>> GetAllExportFields()
        {
            // Returns the cached dictionary itself, so changes made by a caller affect later
            // template queries.
            return _entityfields;
        }
        /// <summary>
        /// 根据实体标识取实体名称
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetEntityName(string key)
        {
            var ent = BusinessInfo.GetEntity(key);
            if (ent != null)
            {
                string entyType = "";
                if (ent is HeadEntity)
                {
                    entyType = ResManager.LoadKDString("单据头", "00222215030033001", SubSystemType.BOS);
                }
                else if (ent is SubHeadEntity)
                {
                    entyType = ResManager.LoadKDString("子单据头", "00222215030033002", SubSystemType.BOS);
                }
                else if (ent is SubEntryEntity)
                {
                    entyType = ResManager.LoadKDString("子单据体", "00222215030033003", SubSystemType.BOS);
                }
                else if (ent is EntryEntity)
                {
                    entyType = ResManager.LoadKDString("单据体", "00222215030033004", SubSystemType.BOS);
                }
                // The result has the form "label.name"; an entity of none of the checked kinds
                // yields ".name" with an empty label, and an unknown key yields "".
                return string.Format("{0}.{1}", entyType ,ent.Name.ToString());
            }
            return "";
        }
        /// <summary>
        /// 根据实体得到序号KEY,如果是单据头,返回空字符串
        /// </summary>
        /// <param name="entityKey"></param>
        /// <returns></returns>
        public string GetSeqFieldKey(string entityKey)
        {
            var ent = BusinessInfo.GetEntity(entityKey);
            // Head entities and entries without a sequence key both give an empty string.
            if (ent != null && ent is EntryEntity && !string.IsNullOrWhiteSpace(ent.SeqFieldKey))
            {
                return ent.SeqFieldKey;
            }
            return "";
        }

        /// <summary>
        /// 获取直接SQL账表的查询字段
        /// </summary>
        /// <param name="getFList"></param>
        /// <returns></returns>
        public List<Field> GetSqlReportField(bool getFList = false)
        {
            if (getFList)
            {
                // The indexer throws KeyNotFoundException when the constructor stored no list
                // under that key, for example on a form without an "FList" entity.
                return _entityfields["FList"];
            }
            else
            {
                return _entityfields["FBillHead"];
            }
        }

        /// <summary>
        /// 获取直接SQL账表的查询字段
        /// </summary>
        /// <param name="getFList"></param>
        /// <returns></returns>
        private List<Field> GetSqlReportFieldInner(bool getFList = false)
        {
            var flds = new List<Field>();    
            var ds = GetSqlDataSource();
            if (ds != null)
            {
                if (getFList) {
                    // Each result column becomes a field under "FList", keyed by the column's
                    // FieldName and captioned with its Name.
                    flds.AddRange(ds.FieldList.Select(o => CreateSqlField("FList", o.Field.FieldName, o.Field.Name)));
                }
                else
                {
                    // Only keywords wrapped in @...@ or #...# are kept, and the wrappers are
                    // trimmed: "@FDate@" becomes "FDate" and "#FOrg#" becomes "FOrg".
                    flds.AddRange(ds.KeyWordList.Where(field => IsSqlKeyword(field)).Select(field => CreateSqlField("FBillHead", field.KeyWord.Trim('@').Trim('#'), field.Name)));
                }
            }
            else if (ds == null)
            {
                // A SQL report without a data source stops the scan, so no handler can be built
                // for it.
                throw new KDBusinessException("####", ResManager.LoadKDString("直接SQL账表没有设置数据源,请设置数据源后再进行套打模板创建.", "002479000004416", SubSystemType.BOS));
            }
            return flds;
        }
        /// <summary>
        /// 构建账表字段
        /// </summary>
        /// <param name="entityKey"></param>
        /// <param name="fieldName"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        private Field CreateSqlField(string entityKey, string fieldName, LocaleValue caption)
        {
            // Created fields carry only their key, EntityKey and caption; no other Field
            // properties are set here.
            Field fld = new Field(fieldName);
            fld.EntityKey = entityKey;
            fld.Name = caption;
            return fld;
        }
        /// <summary>
        /// 账表SQL关键字
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private bool IsSqlKeyword(RptKeyWordField field)
        {
            var key = field.KeyWord;
            // Both ends must use the same marker, so "@FDate#" is rejected.
            return (key.StartsWith("@") && key.EndsWith("@")) || (key.StartsWith("#") && key.EndsWith("#"));
        }
        /// <summary>
        /// 范式SQL账表数据源
        /// </summary>
        /// <returns></returns>
        public SQLDataSource GetSqlDataSource()
        {
            if (IsSqlReport)
            {
                // Non-SQL forms get null; GetSqlReportFieldInner is only reached from the
                // constructor when IsSqlReport is true.
                return (this.Metadata.BusinessInfo.GetForm() as SysReportForm).SQLDataSource;
            }
            else
            {
                return null;
            }
        }
    }
}
