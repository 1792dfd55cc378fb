// Stand-in for the host platform's service contracts (Kingdee.BOS.Contracts) and one in-memory
// implementation of them, HostService, that computes every answer from the Context's HostStore.
// Not the host's code; it only lets the library run here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Contracts.ExcelPrint;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Objects.UserManager;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface ISystemParameterService
    {
        object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId);
    }

    public interface IPermissionService
    {
        Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(Context ctx, IEnumerable<BusinessObject> bizObjects, FieldInv fieldInv);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type);
    }

    public interface IMetaDataService
    {
        AbstractBusinessMetadata Load(Context ctx, string id, string layoutId, bool isRuntime);
        object Load(Context ctx, string id, string layoutId);
    }

    public interface IPrintService
    {
        DynamicObjectCollection GetPrintDataByTemporaryTable(Context ctx, QueryBuilderParemeter query, string pkIds, string pkName, EnumPkFieldType pkFieldType);
        PrintLic GetPrintLicense(Context ctx);
        DynamicObjectCollection LoadAttachment(Context ctx, BusinessInfo info, List<AttachmentKey> keys, QueryBuilderParemeter query);
        string LoadNotePrintPara(Context ctx, string formId, long userId);
        void RunDynamicItem(Context ctx, List<PrintDynamicItem> items);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public interface IUserService
    {
        GlobalWatermarkConfig GetGlobalWatermarkConfig(Context ctx, object arg);
    }

    /// <summary>The host's services over the in-memory store of the Context.</summary>
    public class HostService : ISystemParameterService, IPermissionService, IViewService, IMetaDataService, IPrintService,
        ITimeService, IUserService, IExcelPrintService
    {
        /// <summary>
        /// Only FORMID.KEY picks the value, and an unknown key gives null. orgId, acctBookId and
        /// userId are ignored here, whereas the host's parameter service selects by them.
        /// </summary>
        public object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId)
        {
            ctx.Store.SystemParameters.TryGetValue(formId + "." + key, out var value);
            return value;
        }

        /// <summary>Every field is allowed for the current organisation but those the host denies.</summary>
        public Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(Context ctx, IEnumerable<BusinessObject> bizObjects, FieldInv fieldInv)
        {
            var result = new Dictionary<string, List<FieldAuthResult>>(StringComparer.OrdinalIgnoreCase);
            foreach (var bizObject in bizObjects)
            {
                result[bizObject.pkId] = new List<FieldAuthResult> { new FieldAuthResult(ctx.CurrentOrganizationInfo, ctx.Store.DeniedFields) };
            }
            return result;
        }

        /// <summary>The stored bills of the type's form with the keys asked, shaped as that type.</summary>
        public DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            var keys = new HashSet<string>(pkArray.Select(p => Convert.ToString(p)));
            if (!ctx.Store.Bills.TryGetValue(type.Name, out var bills)) return new DynamicObject[0];
            return bills.Where(b => keys.Contains(Convert.ToString(b["Id"]))).Select(b => b.ProjectTo(type)).ToArray();
        }

        public AbstractBusinessMetadata Load(Context ctx, string id, string layoutId, bool isRuntime) =>
            Load(ctx, id, layoutId) as AbstractBusinessMetadata;

        public object Load(Context ctx, string id, string layoutId)
        {
            ctx.Store.Metadata.TryGetValue(id ?? "", out var metadata);
            return metadata;
        }

        /// <summary>
        /// Runs the filter and order clause over the rows of one entry of the bills asked. The rows
        /// carry the bill key, the parent row key (sub-entries), the row key, the sequence as
        /// ENTRY_SEQ, and every field of the bill, the parent row and the row under its key
        /// (base data as its id, and KEY.SUBKEY for the looked-up form's fields).
        /// </summary>
        public DynamicObjectCollection GetPrintDataByTemporaryTable(Context ctx, QueryBuilderParemeter query, string pkIds, string pkName, EnumPkFieldType pkFieldType)
        {
            // pkFieldType is ignored here. The ids in pkIds are compared as strings with each
            // stored bill's Id, and the rows are built in memory rather than in a database
            // temporary table.
            var info = ((FormMetadata)Load(ctx, query.FormId, null)).BusinessInfo;
            var keys = query.SelectItems.Select(s => s.Key).ToList();
            var entry = info.Entrys.OfType<EntryEntity>().First(e => e.EntryPkFieldName == keys[1]
                && (keys.Count > 2 ? e is SubEntryEntity s && s.ParentEntity.EntryPkFieldName == keys[2] : !(e is SubEntryEntity)));
            var parent = (entry as SubEntryEntity)?.ParentEntity;
            var table = new DataTable();
            var values = new List<Dictionary<string, object>>();
            var billKeys = new HashSet<string>(pkIds.Split(','));
            ctx.Store.Bills.TryGetValue(info.GetForm().Id, out var bills);
            foreach (var bill in (bills ?? new List<DynamicObject>()).Where(b => billKeys.Contains(Convert.ToString(b["Id"]))))
            {
                var head = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [pkName] = bill["Id"] };
                AddFieldValues(head, info.Entrys.OfType<HeadEntity>().SelectMany(e => e.Fields), bill);
                var parentRows = parent == null
                    ? new[] { Tuple.Create(head, bill) }
                    : ((DynamicObjectCollection)bill[parent.EntryName]).Select(p => Tuple.Create(RowValues(head, parent, p), p)).ToArray();
                foreach (var parentRow in parentRows)
                {
                    foreach (var row in (DynamicObjectCollection)parentRow.Item2[entry.EntryName])
                    {
                        values.Add(RowValues(parentRow.Item1, entry, row));
                    }
                }
            }
            foreach (var name in values.SelectMany(v => v.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var sample = values.Select(v => v.TryGetValue(name, out var x) ? x : null).FirstOrDefault(x => x != null);
                table.Columns.Add(name, sample?.GetType() ?? typeof(string));
            }
            foreach (var value in values)
            {
                var row = table.NewRow();
                foreach (var kv in value) row[kv.Key] = kv.Value ?? DBNull.Value;
                table.Rows.Add(row);
            }
            var filter = BracketColumns(query.FilterClauseWihtKey, table);
            var order = BracketColumns(query.OrderByClauseWihtKey, table);
            var resultType = new DynamicObjectType("PrintData");
            foreach (var key in keys) resultType.RegisterSimpleProperty(key, typeof(object));
            var result = new DynamicObjectCollection(resultType, null);
            // The filter and order clauses run as DataTable.Select expressions, not as SQL. A
            // clause that uses SQL this expression syntax lacks throws here, where the host's
            // database would run it.
            foreach (var row in table.Select(filter, order))
            {
                var item = new DynamicObject(resultType);
                foreach (var key in keys) item[key] = table.Columns.Contains(key) ? row[key] : null;
                result.Add(item);
            }
            return result;
        }

        private static Dictionary<string, object> RowValues(Dictionary<string, object> outer, Entity entity, DynamicObject row)
        {
            var values = new Dictionary<string, object>(outer, StringComparer.OrdinalIgnoreCase)
            {
                [entity.EntryPkFieldName] = row["Id"]
            };
            if (!string.IsNullOrEmpty(entity.SeqFieldKey) && row.DynamicObjectType.Properties.ContainsKey("Seq"))
            {
                values[entity.Key + "_" + entity.SeqFieldKey] = row["Seq"];
            }
            AddFieldValues(values, entity.Fields, row);
            return values;
        }

        private static void AddFieldValues(Dictionary<string, object> values, IEnumerable<Field> fields, DynamicObject data)
        {
            foreach (var field in fields)
            {
                if (!data.DynamicObjectType.Properties.ContainsKey(field.PropertyName)) continue;
                var value = data[field.PropertyName];
                if (value is DynamicObject bd)
                {
                    values[field.Key] = bd.DynamicObjectType.PrimaryKey == null ? null : bd[bd.DynamicObjectType.PrimaryKey];
                    var lookUp = (field as BaseDataField)?.LookUpObject?.BusinessInfo;
                    foreach (var sub in lookUp?.GetFieldList() ?? new List<Field>())
                    {
                        if (bd.DynamicObjectType.Properties.ContainsKey(sub.PropertyName))
                            values[field.Key + "." + sub.Key] = Plain(bd[sub.PropertyName]);
                    }
                }
                else if (!(value is DynamicObjectCollection))
                {
                    values[field.Key] = Plain(value);
                }
            }
        }

        private static object Plain(object value) => value is LocaleValue || value is DynamicObject ? value.ToString() : value;

        /// <summary>Puts KEY.SUBKEY column names in brackets, as DataTable expressions need.</summary>
        private static string BracketColumns(string clause, DataTable table)
        {
            if (string.IsNullOrWhiteSpace(clause)) return clause;
            return Regex.Replace(clause, @"\b(\w+\.\w+)\b", m => table.Columns.Contains(m.Value) ? "[" + m.Value + "]" : m.Value);
        }

        /// <summary>The licence check stays in force: this host only has the free (demo) licence.</summary>
        public PrintLic GetPrintLicense(Context ctx) => new PrintLic { LicType = PrintLicType.Free };

        /// <summary>The stored attachment records (form BOS_Attachment) of the bills and entry rows asked, oldest first.</summary>
        public DynamicObjectCollection LoadAttachment(Context ctx, BusinessInfo info, List<AttachmentKey> keys, QueryBuilderParemeter query)
        {
            var type = new DynamicObjectType("Attachment");
            type.RegisterSimpleProperty("FID", typeof(object), true);
            var result = new DynamicObjectCollection(type, null);
            if (!ctx.Store.Bills.TryGetValue("BOS_Attachment", out var records)) return result;
            var attachInfo = ((FormMetadata)Load(ctx, "BOS_Attachment", null)).BusinessInfo;
            object Value(DynamicObject record, string key) => record[attachInfo.GetField(key).PropertyName];
            var matched = records.Where(r => keys.Any(k =>
                    Equals(Convert.ToString(Value(r, "FBillType")), k.BillType)
                    && Equals(Convert.ToString(Value(r, "FInterID")), k.BillInterID)
                    && (k.FilterMode == AttachFilterMode.BILL
                        ? string.IsNullOrWhiteSpace(Convert.ToString(Value(r, "FEntryKey")))
                        : Equals(Convert.ToString(Value(r, "FEntryKey")), k.EntryKey) && Equals(Convert.ToString(Value(r, "FEntryInterID")), k.EntryInterID))))
                .OrderBy(r => Value(r, "FCreateTime"));
            foreach (var record in matched)
            {
                var item = new DynamicObject(type);
                item["FID"] = record["Id"];
                result.Add(item);
            }
            return result;
        }

        public string LoadNotePrintPara(Context ctx, string formId, long userId)
        {
            ctx.Store.PrintSettings.TryGetValue(formId ?? "", out var json);
            return json;
        }

        /// <summary>
        /// Evaluates each item's file-name pattern: {FIELDKEY} takes the bill's value of that field,
        /// {TemplateId}, {TemplateName} and {PrintUser} the item's, {Date} today in the date format.
        /// </summary>
        public void RunDynamicItem(Context ctx, List<PrintDynamicItem> items)
        {
            foreach (var item in items)
            {
                item.DynamicResult = Regex.Replace(item.ExportDynamicFileName ?? "", @"\{(\w+)\}", m =>
                {
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        case "templateid": return item.TemplateId;
                        case "templatename": return item.TemplateName;
                        case "printuser": return item.PrintUser;
                        case "date": return DateTime.Now.ToString(string.IsNullOrEmpty(item.DateFormat) ? "yyyyMMdd" : item.DateFormat);
                    }
                    var field = item.BusinessInfo.GetField(m.Groups[1].Value);
                    var data = item.DataEntity;
                    if (field == null || data == null || !data.DynamicObjectType.Properties.ContainsKey(field.PropertyName)) return m.Value;
                    var value = data[field.PropertyName];
                    if (value is DynamicObject bd && field is BaseDataField bdField)
                    {
                        // Base data shows its display field.
                        var shown = bdField.GetRefPropertyNameByKey(bdField.SrcDisplayFieldName ?? bdField.NameProperty?.Key ?? "");
                        value = bd.DynamicObjectType.Properties.ContainsKey(shown) ? bd[shown] : bd["Id"];
                    }
                    return Convert.ToString(value);
                });
            }
        }

        public DateTime GetSystemDateTime(Context ctx) => DateTime.Now;

        public GlobalWatermarkConfig GetGlobalWatermarkConfig(Context ctx, object arg) => ctx.Store.GlobalWatermark;

        /// <summary>The stored Excel templates asked, as rows of FID, FNAME and FData.</summary>
        public DynamicObjectCollection GetExcelTemplate(Context ctx, List<string> templateIds)
        {
            var type = new DynamicObjectType("ExcelTemplate");
            type.RegisterSimpleProperty("FID", typeof(string), true);
            type.RegisterSimpleProperty("FNAME", typeof(string));
            type.RegisterSimpleProperty("FData", typeof(byte[]));
            var result = new DynamicObjectCollection(type, null);
            foreach (var id in templateIds)
            {
                if (!ctx.Store.Templates.TryGetValue(id, out var template)) continue;
                var row = new DynamicObject(type);
                row["FID"] = id;
                row["FNAME"] = template.Item1;
                row["FData"] = template.Item2;
                result.Add(row);
            }
            return result;
        }
    }
}
