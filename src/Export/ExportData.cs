/*
 * Builds filled Excel workbooks from stored print templates and bill data. A template's "Template"
 * sheet is scanned for ${...} placeholders in cells, headers, footers and text boxes; these are
 * grouped by entity key and handed to a data provider, picked in the constructor from InvokeType,
 * which returns each bill's head and entry values. The values feed cell, table, transpose and
 * repeater formatters that write every bill onto a copy of the template sheet, after which page
 * breaks are re-set, formulas and parameters are processed and a watermark is added. ToBufferCore
 * gives one saved buffer per bill, while the collection ToBuffer formats several templates and
 * merges their sheets into the first workbook. Paging, grouping, copy-range and naming settings
 * live in fields that are reset and refilled for each sheet in the order LoadNotePrintPara,
 * GetFieldsCellInfos, LoadPagingParam, so calls on one instance share and overwrite this state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using Kingdee.BOS.ExcelPrint.Core.Publics;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.ExcelPrint;
using Kingdee.BOS.ExcelPrint.Core.Formatters;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.JSON;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;

namespace Kingdee.BOS.ExcelPrint.Core.Export
{
    /// <summary>
    /// Excel *预览 后端运算类
    /// </summary>
    public class ExportData
    {
        #region  9.0

        /// <summary>
        /// 模板相关参数信息
        /// </summary>
        private int _seriesPrintIntervalType = 0; // 0：独立打印多张单据（有单据状态），1：连续打印多张单据(无单据状态)
        /// <summary>
        /// Row indexes of the copy-begin and copy-end markers, set by CreateFieldCellInfos. When
        /// begin is below end, FormatSheet switches to continuous printing with merging off, and
        /// the repeaters format only that row range instead of the whole sheet.
        /// </summary>
        private int _copyBeginIndex = 0; // 以下四个参数是为了续打功能
        private int _copyEndIndex = 0;
        /// <summary>
        /// Number of empty rows appended after the template block before it is repeated for the
        /// next bill in continuous mode; LoadNotePrintPara resets it to 5 and reads "intervalRow".
        /// </summary>
        private int _seriesPrintIntervalRowNum;
        /// <summary>
        /// The single paging marker found on the sheet; LoadPagingParam deletes its row and reads
        /// the page size, empty-row filling and divider settings from it.
        /// </summary>
        private FieldCellInfo _pagingField;
        private bool _paging = false; // 分页开关
        /// <summary>
        /// Entry rows per page; LoadNotePrintPara resets it to 5 and the paging formatters divide
        /// row counts by it with Math.Ceiling to get the page count.
        /// </summary>
        private int _rowPerPage;
        /// <summary>
        /// When true, the last page of a paged entry is padded with null rows up to _rowPerPage so
        /// every page has the same height.
        /// </summary>
        private bool _fillEmptyDataForPaging;
        private PagingDivider _pagingDivider;
        private int _pagingDividerRowCount = 0;
        /// <summary>
        /// Group markers keyed by their Key, compared ignoring case; EntryNeedGroup reads the
        /// "GROUP_BEGIN" and "GROUP_END" lists. InitParams replaces it for each sheet.
        /// </summary>
        private Dictionary<string, List<CellInfo>> _groupParameters;
        /// <summary>
        /// Cells that receive the page count and page number; without paging both are written as 1,
        /// with paging ProcessPagingFormatter writes the real numbers.
        /// </summary>
        private List<FieldCellInfo> _pageCountFields;
        private List<FieldCellInfo> _pageNumberFields;
        /// <summary>
        /// LoadNotePrintPara resets it to 0 and reads "splitByDataSize"; it is also sent to the
        /// provider as SplitDataSize on every batch request.
        /// </summary>
        private int _splitByDataSize = 0; // 按照内存区域计算大小，以流的方式传输,大于0时分批次读取
        /// <summary>
        /// Pattern of ${key} placeholders used to name each output sheet; when empty,
        /// FormatSingleSheet names the sheet after the bill number instead.
        /// </summary>
        private string _sheetNameFormat;
        /// <summary>
        /// Cells filled with the provider's system time, the context user name and the current
        /// organization name; each list is rebuilt by InitParams.
        /// </summary>
        private List<FieldCellInfo> _currentTimeFields;
        private List<FieldCellInfo> _currentUserFields;
        private List<FieldCellInfo> _currentOrgFields;

        // 移动报表导出相关信息
        List<Tuple<DataTable, DataTable>> _tupleMoveReportDatas;
        /// <summary>
        /// Set by the collection ToBuffer when more than one template is formatted;
        /// GetMoveReportBillEntryData then keeps the loaded moving-report tables so later templates
        /// reuse them instead of querying again.
        /// </summary>
        bool _isMultlTemplates = false;
        /// <summary>
        /// Read from "IsExcelMoveReportAllPage"; when true and ids are given, FormatSheet loads
        /// data through GetMoveReportBillEntryData using the first id as cache key.
        /// </summary>
        bool _isMoveReportAllPage = false;
        /// <summary>
        /// Batch size for moving-report queries; LoadNotePrintPara turns a given value of zero or
        /// less into 50, and without the parameter it stays 0, in which case only an empty batch
        /// ends the query loop.
        /// </summary>
        int _moveReportEachCount;

        /// <summary>
        /// Fixed for the instance's lifetime; every data, template, watermark and time request goes
        /// through it.
        /// </summary>
        private AbstractDataProvider _dataProvider;
        /// <summary>
        /// Watermark configuration fetched on the first AddWatermark call and reused for every
        /// later sheet formatted by this instance.
        /// </summary>
        private JSONObject _jsonObject = null;

        #endregion  

        public string FormId { get; set; }
        public Context Context { get; set; }
        /// <summary>
        /// 是否前台发起导出,决定对链接文件路径的处理方式
        /// </summary>
        public bool IsForExportAction { get; set; }
        /// <summary>
        /// When true, all bill ids are loaded as one merged set. FormatSheet sets it to false once
        /// a copy range is found, and that value stays on the instance for later calls.
        /// </summary>
        public bool IsMerged { get; set; }
        public InvokeType InvokeType { get; set; }

        // 实体标识与实体类型的对应关系
        private Dictionary<string, int> _formEntityType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // 单据体与上级单据体数据Key的对应关系
        private Dictionary<string, string> _subEntryParentKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Chooses the client or server data provider from the invoke type and loads, once per
        /// instance, the entity-type map and the sub-entry-to-parent map that the formatting
        /// methods look up.
        /// </summary>
        public ExportData(Context ctx, string formId, bool isMerged, bool forExport = false, InvokeType type = InvokeType.Client)
        {
            Context = ctx;
            FormId = formId;
            IsMerged = isMerged;
            IsForExportAction = forExport;
            InvokeType = type;

            if (this.InvokeType == InvokeType.Client)
                _dataProvider = new DataProviderOnClient(Context, FormId);
            else
                _dataProvider = new DataProviderOnServer(Context, FormId);

            // 一次查询所有单据体信息
            _formEntityType = _dataProvider.GetFormEntityType();
            // Copying into an ignore-case dictionary makes lookups such as CreateFieldCellInfos'
            // ContainsKey on template entity keys match regardless of letter case, whatever
            // comparer the provider's dictionary used.
            _formEntityType = _formEntityType.ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase);
            // Maps each sub-entry key to its parent entry key; GetSubEntryValueInfos,
            // GetRootEntryKey, GetEntryValueForNesting and GetSubEntryChain walk it upward to find
            // chains of nested entries.
            this._subEntryParentKey = _dataProvider.GetSubEntryParentKey();
        }

        /// <summary>
        /// 核心代码
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="billPks"></param>
        /// <param name="printPara">打印参数</param>
        /// <param name="exportOneByOne">是否为单张导出,暂时是给bos模板用的,高级按照需求开发即可</param>
        /// <param name="selectedEntityIds">适用于打印导出多单据单据体行选择打印,key：单据体标识列表(多级树形单据体用;分号间隔)，value：被选中的行列表(id1,id2,id3...)</param>
        /// <returns></returns>
        public List<Tuple<string, byte[]>> ToBufferCore(string templateId, List<string> billPks, Dictionary<string, object> printPara, out string templateName, bool exportOneByOne = false, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            // Loads all bills in one request and returns one (file name, workbook bytes) pair per
            // bill, each workbook holding only that bill's sheet.
            var bufferList = new List<Tuple<string, byte[]>>();
            DynamicObject excelTemplate = _dataProvider.GetExcelTemplate(templateId);
            var rawExcelData = excelTemplate["FData"] as byte[];
            // The template name is the stored file name with ".xlsx" removed; it is returned to
            // the caller and used in error messages.
            templateName = excelTemplate["FNAME"].ToString().Replace(".xlsx", "");

            // 尝试获取工作流动态命名规则
            _sheetNameFormat = string.Empty;
            object param;
            // A sheet-name format is taken from the dictionary only when an entry exists for this
            // template id; LoadNotePrintPara can still replace it if "dynamicSheetNameFormat" is
            // set.
            if (printPara.TryGetValue("dynamicSheetNameFormatDic", out param) && (param as Dictionary<string, string>).ContainsKey(templateId))
            {
                _sheetNameFormat = (param as Dictionary<string, string>)[templateId];
            }

            // This workbook is only read for filters and fields; each bill later reloads
            // rawExcelData so every output starts from an untouched copy of the template.
            IWorkbook workbookFromOriginalExcel = WorkbookExtend.LoadWorkbook(rawExcelData);
            string exceptionMessage = string.Empty;
            ExcelPrintUtils.TemplateIsAvailable(workbookFromOriginalExcel, FormId, ref exceptionMessage, true, templateName);

            try
            {
                // Besides returning the filter expressions, this removes the EntryFilters sheet
                // from this workbook.
                List<string> rawEntryFilters = GetRawEntryFilters(workbookFromOriginalExcel);
                ISheet templateSheet = workbookFromOriginalExcel.GetSheet("Template");
                List<FieldCellInfo> fieldInfos;
                // Must run before the field scan: CreateFieldCellInfos adds the placeholders of
                // _sheetNameFormat to the loaded fields, so a name format supplied in printPara
                // has to be in place first; it also sets _splitByDataSize, tested just below.
                LoadNotePrintPara(printPara);
                // Only the full list of real fields is kept here, since it decides which values
                // the provider loads; the per-entity map is rebuilt later for each bill's
                // workbook.
                GetFieldsCellInfos(templateSheet, out fieldInfos);

                var lstBillValueInfo = new List<BillEntryValueInfo>();
                // SplitGetObjectByData内部会把list合在一起，所以不需要在外面合并了
                if (_splitByDataSize > 0)
                {
                    try
                    {
                        lstBillValueInfo = SplitGetObjectByData(billPks, fieldInfos, rawEntryFilters, selectedEntityIds);
                    }
                    catch (Exception)
                    {
                        // If the batched load throws for any reason, the same ids are loaded again
                        // in one request without batching.
                        var resultData = _dataProvider.NewLoadCellValueInfos(GetLoadCellValueParameter(fieldInfos, billPks.ToArray(), IsMerged, IsForExportAction, rawEntryFilters, selectedEntityIds));
                        lstBillValueInfo = ObjectUtils.GetObject(resultData) as List<BillEntryValueInfo>;
                    }
                }
                else
                {
                    var resultData = _dataProvider.NewLoadCellValueInfos(GetLoadCellValueParameter(fieldInfos, billPks.ToArray(), IsMerged, IsForExportAction, rawEntryFilters, selectedEntityIds));
                    // The provider returns serialized data; ObjectUtils.GetObject turns it back
                    // into the bill list, and the "as" cast yields null if the result is of
                    // another type.
                    lstBillValueInfo = ObjectUtils.GetObject(resultData) as List<BillEntryValueInfo>;
                }

                foreach (var value in lstBillValueInfo)
                {
                    // 重置
                    var fileName = value.Number;
                    // For one-by-one export the bill's primary key names the buffer; otherwise its
                    // bill number does.
                    if (exportOneByOne)
                    {
                        fileName = value.PrimaryKey;
                    }

                    var wb = WorkbookExtend.LoadWorkbook(rawExcelData);
                    // This overload reruns sheet clean-up, filter reading, parameter loading and
                    // field scanning on the fresh copy, so field row indexes belong to the sheet
                    // actually formatted, then formats only this bill.
                    FormatWorkbook(wb, printPara, new List<BillEntryValueInfo> { value });

                    bufferList.Add(Tuple.Create<string, byte[]>(fileName, WorkbookExtend.RepairAndSaveToBuffer(wb)));
                }
                return bufferList;
            }
            catch (Exception ex)
            {
                // Messages holding a ${...} key are turned into a localized hint about the
                // EntryFilters sheet; any other exception is rethrown unchanged with its stack
                // trace.
                string specialErrorMessage = GetSpecialErrorMessage(ex.Message, templateName);
                if (!specialErrorMessage.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new Exception(specialErrorMessage);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as calling ToBufferCore with exportOneByOne false, so buffers are named by bill
        /// number.
        /// </summary>
        public List<Tuple<string, byte[]>> ToBuffer(string templateId, List<string> billPks, Dictionary<string, object> printPara, out string templateName, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            return ToBufferCore(templateId, billPks, printPara, out templateName, false, selectedEntityIds);
        }

        public List<Tuple<string, byte[]>> ToBuffer(string templateId, List<string> billPks, Dictionary<string, object> printPara, out string templateName, bool exportOneByOne, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            return ToBufferCore(templateId, billPks, printPara, out templateName, exportOneByOne, selectedEntityIds);
        }

        /// <summary>
        /// Passes straight through to the data provider.
        /// </summary>
        public Dictionary<string, string> GetExportDynamicFileNames(string formId, string[] billIds, string[] templateIds, string exportDynamicFileName)
        {
            return _dataProvider.GetExportDynamicFileNames(formId, billIds, templateIds, exportDynamicFileName);
        }

        /// <summary>
        /// Formats a workbook with bill values that were already loaded, so no data request is made
        /// here; only the template preparation and sheet formatting steps run.
        /// </summary>
        private void FormatWorkbook(IWorkbook wb, Dictionary<string, object> printParams, List<BillEntryValueInfo> valueInfos)
        {
            List<string> rawEntryFilters;
            ISheet templateSheet;

            ProcessBeforWorkbookFormat(wb, out rawEntryFilters, out templateSheet);
            List<FieldCellInfo> fieldInfos;
            Dictionary<string, List<FieldCellInfo>> dctFields;
            ProcessBeforeSheetFormat(templateSheet, printParams, out fieldInfos, out dctFields);

            FormatSheet(templateSheet, dctFields, valueInfos);
        }

        /// <summary>
        /// 多套模板格式化后合并到一个工作簿中
        /// </summary>
        /// <param name="templates"></param>
        /// <param name="printPara"></param>
        /// <param name="billPks"></param>
        /// <returns></returns>
        public byte[] ToBuffer(DynamicObjectCollection templates, Dictionary<string, object> printPara, Dictionary<string, string> billPks, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            // Filled by GetPKHashSet with each template id's own list of bill ids, used when
            // templates are not merged.
            Dictionary<string, List<string>> dctIds = new Dictionary<string, List<string>>();
            // Gives the distinct ids across all templates, for the merge key lookup and for merged
            // loading.
            var pkHashSet = GetPKHashSet(billPks, ref dctIds);

            if (IsMerged)
            {
                string queryString = _dataProvider.GetPkValueForMerge(pkHashSet.ToArray());

                foreach (var kv in billPks)
                {
                    // When merging, a template is kept only if its comma-separated ids contain the
                    // merge key returned for all ids.
                    if (!kv.Value.Split(',').Contains(queryString))
                    {
                        // The template's FID is compared ignoring case with the billPks key; the
                        // caller's collection is changed in place, so afterwards it holds only the
                        // kept templates.
                        templates.Remove(templates.Where(t => t["FID"].ToString().Equals(kv.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
                    }
                }
            }

            // The first template's workbook becomes the output; the sheets of every later template
            // are merged into it.
            IWorkbook wb = null;

            // 尝试获取工作流动态命名规则
            _sheetNameFormat = string.Empty;
            object param = null;
            if (printPara != null)
            {
                // param stays null when the key is missing, which the per-template check below
                // treats as no format.
                printPara.TryGetValue("dynamicSheetNameFormatDic", out param);
            }

            // 是否为多套模板打印
            _isMultlTemplates = templates.Count > 1;
            // Running counter passed to MergeExcel for each merged workbook; the first template
            // does not consume a number, so merged workbooks get 1, 2, and so on.
            var i = 1;
            foreach (var template in templates)
            {
                var rawExcelData = template["FData"] as byte[];
                // 此处需要加载多套模板，注意放在判Null之前
                string templateId = template["FID"].ToString();
                string templateName = template["FNAME"].ToString().Replace(".xlsx", "");
                // dctIds uses the default comparer, so for unmerged output the template's FID must
                // match a billPks key exactly.
                List<string> ids = IsMerged ? pkHashSet.ToList() : dctIds[templateId];
                string exceptionMessage = "";

                // Each template takes its own format, or none.
                _sheetNameFormat = string.Empty;
                if (param != null && (param as Dictionary<string, string>).ContainsKey(templateId))
                {
                    _sheetNameFormat = (param as Dictionary<string, string>)[templateId];
                }

                // The first template is formatted directly into the output workbook; later ones go
                // into their own workbook and are merged afterwards.
                if (wb == null)
                {
                    wb = WorkbookExtend.LoadWorkbook(rawExcelData);
                    ExcelPrintUtils.TemplateIsAvailable(wb, FormId, ref exceptionMessage, true, templateName);

                    try
                    {
                        // This overload loads the bills' values itself, through the moving-report,
                        // batched or single-request path chosen in FormatSheet.
                        FormatWorkbook(wb, printPara, ids, selectedEntityIds);
                    }
                    catch (Exception ex)
                    {
                        string specialErrorMessage = GetSpecialErrorMessage(ex.Message, templateName);
                        if (!specialErrorMessage.IsNullOrEmptyOrWhiteSpace())
                        {
                            throw new Exception(specialErrorMessage);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    // 第二张及以后
                    var workbookFromOriginalExcel = WorkbookExtend.LoadWorkbook(rawExcelData);
                    ExcelPrintUtils.TemplateIsAvailable(workbookFromOriginalExcel, FormId, ref exceptionMessage, true, templateName);

                    try
                    {
                        FormatWorkbook(workbookFromOriginalExcel, printPara, ids, selectedEntityIds);
                    }
                    catch (Exception ex)
                    {
                        string specialErrorMessage = GetSpecialErrorMessage(ex.Message, templateName);
                        if (!specialErrorMessage.IsNullOrEmptyOrWhiteSpace())
                        {
                            throw new Exception(specialErrorMessage);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // 将sheet加到wb中
                    WorkbookExtend.MergeExcel(wb, workbookFromOriginalExcel, (i++).ToString());
                }
            }

            // All templates' sheets are now in the first workbook, which is repaired and saved
            // once.
            return WorkbookExtend.RepairAndSaveToBuffer(wb);
        }

        /// <summary>
        /// Prepares the workbook, then lets FormatSheet load the data for these ids and fill the
        /// template sheet.
        /// </summary>
        private void FormatWorkbook(IWorkbook wb, Dictionary<string, object> printPara, List<string> ids, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            List<string> rawEntryFilters;
            ISheet templateSheet;
            ProcessBeforWorkbookFormat(wb, out rawEntryFilters, out templateSheet);
            FormatSheet(templateSheet, printPara, ids, rawEntryFilters, selectedEntityIds);
        }

        #region 私有方法

        /// <summary>
        /// Entity type codes compared with the values of the provider's entity-type map; MAINENTRY
        /// is the prefix of the parent-key markers built by CreateEntryPkValueInfo.
        /// </summary>
        private static class EntityConst
        {
            public const int MAINENTITY = 34;
            public const int ENTRY = 35;
            public const int STATISTICSENTITY = 36;
            public const int REFERENCEENTITY = 37;
            public const int OTHERENTITY = 38;
            public const int SUBSUBENTRY = 60502;
            public const string MAINENTRY = "MainEntry";
        }

        /// <summary>
        /// Reads the text of the second column of every existing row on the EntryFilters sheet, in
        /// row order, and returns an empty list when the sheet is absent.
        /// </summary>
        private List<string> GetRawEntryFilters(IWorkbook wb)
        {
            var rawExpressions = new List<string>();
            // 获取单据体过滤条件表达式
            ISheet entryFilters = wb.GetSheet("EntryFilters");
            if (entryFilters != null)
            {
                for (int i = 0; i <= entryFilters.LastRowNum; i++)
                {
                    var row = entryFilters.GetRow(i);
                    if (row != null)
                    {
                        var cell = row.GetCell(1);
                        if (cell != null)
                        {
                            rawExpressions.Add(cell.StringCellValue);
                        }
                    }
                }
            }
            // Removing the sheet keeps the filter expressions out of the exported workbook.
            WorkbookExtend.RemoveSheetByName(wb, "EntryFilters");
            return rawExpressions;
        }

        /// <summary>
        /// Loads the bills' values for the given ids and formats the template sheet with them; a
        /// null sheet means the workbook has no template and nothing is done.
        /// </summary>
        private void FormatSheet(ISheet templateSheet, Dictionary<string, object> printPara, List<string> ids, List<string> rawEntryFilters, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            if (templateSheet == null)
            {
                return;
            }
            List<FieldCellInfo> fieldInfos;
            Dictionary<string, List<FieldCellInfo>> dctFields;
            ProcessBeforeSheetFormat(templateSheet, printPara, out fieldInfos, out dctFields);

            List<BillEntryValueInfo> valueInfos = new List<BillEntryValueInfo>();
            // continuePrint is in the cycle, becase different sheet may need different printparas
            bool continuePrint = false;
            // A copy range forces continuous printing, and merged loading is turned off so each
            // bill comes back as its own value set.
            if (_copyBeginIndex < _copyEndIndex)
            {
                IsMerged = false;
                continuePrint = true;
            }
            // The moving-report path needs at least one id, because the first id serves as the
            // cache key for its data.
            if(_isMoveReportAllPage && ids!=null && ids.Count>0)
            {
                valueInfos = GetMoveReportBillEntryData(ids.First(), fieldInfos, IsMerged);
            }
            else if (_splitByDataSize > 0)
            {
                valueInfos = SplitGetObjectByData(ids, fieldInfos, rawEntryFilters, selectedEntityIds);
            }
            else
            {
                // Default path: one provider request for all ids, deserialized into the bill list.
                var data = _dataProvider.NewLoadCellValueInfos(GetLoadCellValueParameter(fieldInfos, ids.ToArray(), IsMerged, IsForExportAction, rawEntryFilters, selectedEntityIds));
                valueInfos = ObjectUtils.GetObject(data) as List<BillEntryValueInfo>;
            }
            // 执行续打逻辑
            if (continuePrint)
            {
                // Overrides the print parameter so FormatSheet fills all bills into a single
                // sheet.
                _seriesPrintIntervalType = 1;
                // Picks the fields that appear in the first bill's head and are marked to join
                // their values across bills when printed merged.
                var groupFields = fieldInfos.Where(f => valueInfos.First().Head.Select(h => h.PrimaryKey).Contains(f.PrimaryKey) && f.JoinStringWhenMergePrint).ToList();
                if (groupFields.Count > 0)
                {
                    var firstBill = valueInfos.First();
                    // The joined text is written into the first bill's values, which later fill
                    // the head cells of the continuous sheet.
                    JoinStringForMerge(firstBill, valueInfos, groupFields);
                }
            }

            FormatSheet(templateSheet, dctFields, valueInfos);
        }

        /// <summary>
        /// 把所有单据中同一表头字段的值用字段的分隔符拼接，写入第一张单据
        /// </summary>
        /// <param name="firstBill"></param>
        /// <param name="allBill"></param>
        /// <param name="headFields"></param>
        private void JoinStringForMerge(BillEntryValueInfo firstBill, List<BillEntryValueInfo> allBill, List<FieldCellInfo> headFields)
        {
            // For each field, the first head item of each bill whose key matches ignoring case
            // supplies its text; fields with no value in the first bill are left alone.
            var heads = allBill.Select(d => d.Head).ToList();
            foreach (var c in headFields)
            {
                var cellValue = firstBill.GetCellValueInfo(c);
                if (cellValue != null)
                {
                    var values = new List<string>();
                    foreach (var head in heads)
                    {
                        var value = string.Empty;
                        foreach (var kv in head)
                        {
                            if (kv.PrimaryKey.EqualsIgnoreCase(c.PrimaryKey))
                            {
                                value = Convert.ToString(kv.CellValueInfo.Value);
                                break;

                            }
                        }
                        // Empty values are dropped, so no doubled separators appear.
                        if (value != string.Empty)
                        {
                            values.Add(value);
                        }
                    }
                    if (values.Count > 0)
                    {
                        // Worked example: three bills with values "A", "", "C" and separator ","
                        // give "A,C" in the first bill.
                        cellValue.Value = string.Join(c.JoinSeparator, values);
                    }
                }
            }
        }

        /// <summary>
        /// 根据批次分离数据体处理核心方法
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="fieldInfos"></param>
        /// <param name="rawEntryFilters"></param>
        /// <returns></returns>
        private List<BillEntryValueInfo> SplitGetObjectByData(List<string> ids, List<FieldCellInfo> fieldInfos, List<string> rawEntryFilters, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            // Collects the raw serialized bytes of all batches; they are deserialized only once at
            // the end, as one object.
            List<byte> buffer = new List<byte>();
            LoadDataParameter param = new LoadDataParameter()
            {
                FieldInfosStr = KDObjectConverter.SerializeObject(fieldInfos),
                Pks = ids.ToArray(),
                ForMerged = IsMerged,
                ForExport = IsForExportAction,
                RawEntryFilters = rawEntryFilters,
                SelectedEntityIds = selectedEntityIds,
                SplitDataSize = _splitByDataSize,
                OpId = Guid.NewGuid().ToString(),
                Offset = 0
            };
            var isFinish = false;
            // The loop ends when the provider reports it is finished or after 100 requests,
            // whichever comes first.
            var loopLimit = 100;
            while (!isFinish && loopLimit-- > 0)
            {
                var result = _dataProvider.NewLoadCellValueInfosInBatch(param);
                // A failed batch adds no bytes and leaves the offset unchanged; whether the loop
                // continues depends only on IsFinish.
                if (result.IsSuccess)
                {
                    buffer.AddRange(result.CellValueInfos);
                    // The offset is the number of bytes received so far; after batches of 4000 and
                    // 3500 bytes the next request asks from offset 7500.
                    param.Offset = buffer.Count;
                }

                isFinish = result.IsFinish;
            }
            // The concatenated bytes are deserialized as a whole into the bill list.
            var data = ObjectUtils.GetObject(buffer.ToArray()) as List<BillEntryValueInfo>;
            return data;
        }

        /// <summary>
        /// Fills a fresh sheet per bill in independent mode, or all bills into one sheet in
        /// continuous mode, and then deletes the template sheet. ResetPaging runs first because
        /// both paths read _paging.
        /// </summary>
        private void FormatSheet(ISheet templateSheet, Dictionary<string, List<FieldCellInfo>> dctFields,
            List<BillEntryValueInfo> valueInfos)
        {
            // With a single bill, continuous and independent printing give the same result, so the
            // simpler independent path is used.
            if (valueInfos.Count == 1)
            {
                // 单据数量==1的时候，无论是续打还是非续打，效果是一样的
                _seriesPrintIntervalType = 0;
            }
            // 在此之前的方法都应该只涉及到录模板的需要，给第一页FILL数据也是模板阶段做的事情
            ResetPaging(dctFields);
            // Independent mode: each bill gets a new sheet from CreateNewOne and is formatted and
            // renamed on its own.
            if (_seriesPrintIntervalType == 0)
            {
                foreach (var value in valueInfos)
                {
                    // 重置
                    FormatSingleSheet(templateSheet.CreateNewOne(), dctFields, value);
                }
            }
            else
            {
                // 续打只涉及到打印/导出，不涉及模板制作，所以不需要还原为第一页
                // 相关操作，FILL数据处理之后，还需要添加多张单据到一个新的sheet里面
                FillDatasInOneSheet(templateSheet.CreateNewOne(), dctFields, valueInfos);
            }

            // 删除模板页，使得之后的workbook.GetSheetAt(0)如愿以偿找到新生成的sheet
            templateSheet.Workbook.RemoveSheetByName("Template");
        }

        /// <summary>
        /// Joins the texts of all text boxes with "*_*" into one string, parses its placeholders
        /// and keeps only fields whose entity key is known to the form, so their values are loaded
        /// too.
        /// </summary>
        private void LoadTextBoxFields(ISheet templateSheet, List<FieldCellInfo> fieldInfos)
        {
            var textBoxInfos = templateSheet.GetAllTextBoxInofs();
            if (textBoxInfos != null && textBoxInfos.Count > 0)
            {
                var allContent = ListUtils.JoinEx(textBoxInfos.Select(t => ListUtils.JoinEx(t.GetTexts().Select(tt => tt.Item3), "*_*", true)), "*_*", true);
                var headInfos = FieldCellInfo.Parse(allContent);
                var filterFields = headInfos.FindAll(f => GetEntityType(f.EntityKey) != -1);
                fieldInfos.AddRange(filterFields);
            }
        }

        /// <summary>
        /// The text box formatter hands each text to RelpaceTemplateStringByValue together with
        /// this bill's values.
        /// </summary>
        private IFormatter CreateTextBoxFormatters(ISheet templateSheet, BillEntryValueInfo value)
        {
            return new TextBoxFormatter<BillEntryValueInfo>(value, this.RelpaceTemplateStringByValue);
        }

        /// <summary>
        /// Replaces every placeholder in a text with the bill's value; a null bill or blank text
        /// gives an empty string.
        /// </summary>
        private string RelpaceTemplateStringByValue(BillEntryValueInfo billValueInfo, string templateString)
        {
            if (billValueInfo == null || templateString.IsNullOrEmptyOrWhiteSpace())
            {
                return "";
            }
            var fieldInfos = FieldCellInfo.Parse(templateString);
            foreach (var fieldInfo in fieldInfos)
            {
                // Entry fields are read from the first entry row, every other field from the bill.
                var rowValueInfo = billValueInfo;
                // Entry fields read the first entry row; sub-entry fields read the first child row
                // under the first parent row; other fields read the bill itself.
                if (GetEntityType(fieldInfo.EntityKey) == EntityConst.ENTRY)
                {
                    rowValueInfo = billValueInfo.GetEntry(fieldInfo.EntityKey).FirstOrDefault();
                }
                else if (GetEntityType(fieldInfo.EntityKey) == EntityConst.SUBSUBENTRY)
                {
                    rowValueInfo = billValueInfo.GetParentValueInfos(fieldInfo.EntityKey).FirstOrDefault();

                    if (rowValueInfo != null)
                    {
                        rowValueInfo = rowValueInfo.GetEntry(fieldInfo.EntityKey).FirstOrDefault();
                    }
                }

                // If no row exists the value is null and the placeholder stays in the text as
                // written.
                var cellValueInfo = LoadFieldValue(fieldInfo, rowValueInfo);
                if (cellValueInfo != null)
                {
                    // Example: a text with one placeholder whose value is "A01" gets "A01" in the
                    // placeholder's place; every occurrence of the placeholder is replaced.
                    templateString = templateString.Replace(fieldInfo.FullKey, cellValueInfo.GetStringValue());
                }
            }

            return templateString;
        }


        /// <summary>
        /// Runs after the field scan, which sets _pagingField. The marker row is removed so it does
        /// not print; without a marker _paging keeps the false value set by LoadNotePrintPara.
        /// </summary>
        private void LoadPagingParam(ISheet sheet)
        {
            // 不可能有多个分页配置，仅支持一个
            if (_pagingField != null)
            {
                sheet.RemoveRow(_pagingField.RowIndex);
                _paging = true;
                var info = new PagingInfo(_pagingField);
                _rowPerPage = info.EachPage;
                _fillEmptyDataForPaging = info.FillEmptyRow;
                _pagingDivider = info.Divider;
                _pagingDividerRowCount = info.DividerEmptyRowCount;
            }
        }

        /// <summary>
        /// Continuous mode: builds one PartFormatter per bill and then repeats the template block
        /// once per bill in the same sheet, with empty rows between blocks.
        /// </summary>
        private void FillDatasInOneSheet(ISheet templateSheet, Dictionary<string, List<FieldCellInfo>> dctFields, List<BillEntryValueInfo> valueInfos)
        {
            var cellFormatters = new List<IFormatter>();
            foreach (var banner in valueInfos)
            {
                // The sheet is renamed only while it still has the name Template, so at most the
                // first bill names it.
                if (templateSheet.SheetName.EqualsIgnoreCase("Template"))
                {
                    RenameSheet(templateSheet, banner.Number);
                }

                List<IFormatter> cellFormat;
                List<Tuple<int, string, List<IFormatter>>> entryFormatters;
                CreateFormatter(templateSheet, dctFields, banner, out cellFormat, out entryFormatters);
                // Continuous mode has no paging, so the page count and page number cells receive 1
                // in every block.
                cellFormat.AddRange(CreateSameValueCellFormatters(_pageCountFields, 1));
                cellFormat.AddRange(CreateSameValueCellFormatters(_pageNumberFields, 1));
                MergeFormattersBeforeFormat(templateSheet, cellFormat, entryFormatters);
                cellFormatters.Add(new PartFormatter(cellFormat));
            }
            var ad = new SheetAdapter(templateSheet);
            AppendEmptyRowAndRepeatTemplate(ad, cellFormatters, _seriesPrintIntervalRowNum);

            // Header and footer placeholders are filled from the first bill only.
            AfterFormat(templateSheet, dctFields, valueInfos.FirstOrDefault());
        }

        /// <summary>
        /// Appends the gap rows first so that the repeated block includes them, then repeats either
        /// the whole used sheet or only the copy range.
        /// </summary>
        private void AppendEmptyRowAndRepeatTemplate(SheetAdapter ad, List<IFormatter> formatters, int emptyRowCount)
        {
            // empty rows are caused by sub entrys
            AppendEmptyRowToLast(ad.Sheet, emptyRowCount);
            var repeater = new RepeaterFormatter(0, ad.Sheet.GetActualLastRowNum(), formatters);
            if (_copyBeginIndex < _copyEndIndex)
            {
                repeater = new RepeaterFormatter(_copyBeginIndex, _copyEndIndex, formatters);
                ad.CopyBeginIndex = this._copyBeginIndex;
                ad.CopyEndIndex = this._copyEndIndex;
                repeater.FormatExistFlagRow(ad, true);
            }
            else
            {
                repeater.FormatExistFlagRow(ad);
            }
        }

        /// <summary>
        /// Creates count rows after the last used row at the sheet's default height; a count of
        /// zero adds nothing.
        /// </summary>
        private void AppendEmptyRowToLast(ISheet sheet, int count)
        {
            var last = sheet.GetActualLastRowNum();
            for (int i = 0; i < count; i++)
            {
                var row = sheet.CreateRow(last + i + 1);
                row.HeightInPoints = sheet.DefaultRowHeightInPoints;
            }
        }

        /// <summary>
        /// Gives one CellFormatter per listed cell, all writing the same value and format; a null
        /// list gives an empty result.
        /// </summary>
        private IEnumerable<IFormatter> CreateSameValueCellFormatters(List<FieldCellInfo> cellInfos, object value, string dataFormat = null)
        {
            var res = new List<IFormatter>();
            if (cellInfos != null)
            {
                foreach (var cellInfo in cellInfos)
                {
                    res.Add(new CellFormatter(cellInfo, new CellValueInfo { Value = value, DataFormat = dataFormat }));
                }
            }

            return res;
        }

        /// <summary>
        /// 加载页眉页脚中的字段
        /// </summary>
        /// <param name="templateSheet"></param>
        /// <param name="fieldInfos"></param>
        private void LoadHeaderFooterFields(ISheet templateSheet, List<FieldCellInfo> fieldInfos)
        {
            LoadHeaderFooterFields(templateSheet.Header, fieldInfos);
            LoadHeaderFooterFields(templateSheet.Footer, fieldInfos);
            if (templateSheet is XSSFSheet)
            {
                XSSFSheet xFSheet = templateSheet as XSSFSheet;
                bool haveOE;
                if (xFSheet.IsDifferentOddEven(out haveOE))
                {
                    LoadHeaderFooterFields(xFSheet.EvenHeader, fieldInfos);
                    LoadHeaderFooterFields(xFSheet.EvenFooter, fieldInfos);
                }
                if (haveOE)
                {
                    LoadHeaderFooterFields(xFSheet.FirstHeader, fieldInfos);
                    LoadHeaderFooterFields(xFSheet.FirstFooter, fieldInfos);
                }
            }
        }

        /// <summary>
        /// Parses the left, center and right parts of one header or footer; a null header or footer
        /// is skipped.
        /// </summary>
        private void LoadHeaderFooterFields(IHeaderFooter hf, List<FieldCellInfo> fieldInfos)
        {
            if (hf != null)
            {
                LoadHeaderFooterFields(hf.Left, fieldInfos);
                LoadHeaderFooterFields(hf.Center, fieldInfos);
                LoadHeaderFooterFields(hf.Right, fieldInfos);
            }
        }

        /// <summary>
        /// Blank parts are skipped; parsed placeholders are appended to the load list so their
        /// values are fetched.
        /// </summary>
        private void LoadHeaderFooterFields(string str, List<FieldCellInfo> fieldInfos)
        {
            if (!str.IsNullOrEmptyOrWhiteSpace())
            {
                var headerInfos = FieldCellInfo.Parse(str);
                if (headerInfos.Count > 0)
                {
                    fieldInfos.AddRange(headerInfos);
                }
            }
        }

        /// <summary>
        /// Names the sheet, then fills it with one bill, using the paging path when paging is on
        /// and the plain path otherwise, and finishes with headers, footers, breaks, formulas and
        /// watermark.
        /// </summary>
        private void FormatSingleSheet(ISheet templateSheet, Dictionary<string, List<FieldCellInfo>> dctFields, BillEntryValueInfo valueInfo)
        {
            if (_sheetNameFormat.IsEmpty())
            {
                var number = valueInfo.Number;
                RenameSheet(templateSheet, number);
            }
            else
            {
                var pairs = _sheetNameFormat;
                // Example: format "Order ${X}" with a head item whose PrimaryKey contains "${X}"
                // and value "1001" gives "Order 1001"; a key with no matching head item stays in
                // the name as written.
                var keys = CellInfo.GetKeys(pairs, "${", "}");
                foreach (var key in keys)
                {
                    var fullKey = "${" + key + "}";
                    var item = valueInfo.Head.Find(h => h.PrimaryKey.IndexOf(fullKey) != -1);
                    if (item != null)
                    {
                        var value = item.CellValueInfo.GetStringValue();
                        pairs = pairs.Replace(fullKey, value);
                    }
                }
                RenameSheet(templateSheet, pairs);
            }

            List<IFormatter> cellFormat;
            List<Tuple<int, string, List<IFormatter>>> entryFormatters;
            CreateFormatter(templateSheet, dctFields, valueInfo, out cellFormat, out entryFormatters);

            // With paging, the page count and page numbers are written by ProcessPagingFormatter;
            // without it both are set to 1 here.
            if (_paging)
            {
                ProcessPagingFormatter(templateSheet, cellFormat, entryFormatters);
            }
            else
            {
                cellFormat.AddRange(CreateSameValueCellFormatters(_pageCountFields, 1));
                cellFormat.AddRange(CreateSameValueCellFormatters(_pageNumberFields, 1));
                ProcessFormatter(templateSheet, cellFormat, entryFormatters);
            }

            AfterFormat(templateSheet, dctFields, valueInfo);
        }

        /// <summary>
        /// Adds to the head and entry formatters a text box formatter and the formatters for
        /// current time, user and organization cells.
        /// </summary>
        private void CreateFormatter(ISheet templateSheet, Dictionary<string, List<FieldCellInfo>> dctFields,
            BillEntryValueInfo billValueInfo, out List<IFormatter> cellFormatters, out List<Tuple<int, string, List<IFormatter>>> entryFormatters)
        {
            CreateFormatter(dctFields, billValueInfo, out cellFormatters, out entryFormatters);

            cellFormatters.Add(CreateTextBoxFormatters(templateSheet, billValueInfo));

            // The time comes from the provider on each call, so each bill's sheet gets the time at
            // which it was formatted, written as yyyy/MM/dd HH:mm:ss.
            var time = _dataProvider.GetSystemDateTime();
            var user = Context.UserName ?? string.Empty;
            var org = Context.CurrentOrganizationInfo != null ? Context.CurrentOrganizationInfo.Name : string.Empty;
            cellFormatters.AddRange(CreateSameValueCellFormatters(_currentTimeFields, time, "yyyy/MM/dd HH:mm:ss"));
            cellFormatters.AddRange(CreateSameValueCellFormatters(_currentUserFields, user));
            cellFormatters.AddRange(CreateSameValueCellFormatters(_currentOrgFields, org));
        }

        /// <summary>
        /// Wraps one field and its value from the given row in a cell formatter.
        /// </summary>
        private CellFormatter CreateCellFormatter(FieldCellInfo info, BillEntryValueInfo entityValue)
        {
            return new CellFormatter(info, LoadFieldValue(info, entityValue));
        }

        /// <summary>
        /// 主实体的关键字
        /// </summary>
        /// <param name="dctFields"></param>
        /// <param name="billValueInfo"></param>
        /// <param name="cellFormatters"></param>
        /// <param name="entryFormatters"></param>
        private void CreateFormatter(Dictionary<string, List<FieldCellInfo>> dctFields, BillEntryValueInfo billValueInfo,
            out List<IFormatter> cellFormatters, out List<Tuple<int, string, List<IFormatter>>> entryFormatters)
        {
            // All fields of all entities grouped by row, so nesting detection can see every entity
            // that shares a template row.
            var fieldsGroupByRowIndex = dctFields.SelectMany(kv => kv.Value).GroupBy(info => info.RowIndex).ToDictionary(g => g.Key, g => g.ToList());

            cellFormatters = new List<IFormatter>();
            entryFormatters = new List<Tuple<int, string, List<IFormatter>>>();
            foreach (var kv in dctFields)
            {
                // Head-like entities produce plain cell formatters, entry and sub-entry entities
                // produce row formatters, and statistics, reference or unknown entities produce
                // none.
                switch (GetEntityType(kv.Key))
                {
                    case EntityConst.MAINENTITY:
                    case EntityConst.OTHERENTITY:
                        cellFormatters.AddRange(CreateHeadFormatters(dctFields[kv.Key], billValueInfo));
                        continue;
                    case EntityConst.ENTRY:
                    case EntityConst.SUBSUBENTRY:
                        CreateEntryFormattersForAllRows(fieldsGroupByRowIndex, kv.Key, dctFields[kv.Key], billValueInfo, entryFormatters, cellFormatters);
                        continue;
                    case EntityConst.STATISTICSENTITY:
                        continue;
                    case EntityConst.REFERENCEENTITY:
                        continue;
                }
            }
        }

        /// <summary>
        /// 表头-单据体-子单据体 直接使用模板录
        /// 表头-单据体-单据体 转置打印过程中需要对cell创建处理
        /// </summary>
        /// <param name="fieldsGroupByRowIndex"></param>
        /// <param name="entryKey"></param>
        /// <param name="allFieldList"></param>
        /// <param name="billValueInfo"></param>
        /// <param name="rootEntryFormatters"></param>
        private void CreateEntryFormattersForAllRows(Dictionary<int, List<FieldCellInfo>> fieldsGroupByRowIndex, string entryKey, List<FieldCellInfo> allFieldList, BillEntryValueInfo billValueInfo,
            List<Tuple<int, string, List<IFormatter>>> rootEntryFormatters, List<IFormatter> cellFormatters)
        {
            // Processes the entity's template rows in row order; for a sub entry the root rows
            // come from its root entry and firstRootEntryValueInfos holds all of its sub rows.
            var lineList = from l in allFieldList orderby l.RowIndex select l;
            var lines = from l in lineList group l by l.RowIndex into g select g;
            var isSubEntry = false;
            List<BillEntryValueInfo> rootEntryValueInfos;
            List<BillEntryValueInfo> firstRootEntryValueInfos;
            if (GetEntityType(entryKey) == EntityConst.SUBSUBENTRY)
            {
                rootEntryValueInfos = GetSubEntryRootValueInfo(billValueInfo, entryKey);
                firstRootEntryValueInfos = GetSubEntryValueInfos(rootEntryValueInfos, entryKey, 1);
                isSubEntry = true;
            }
            else
            {
                rootEntryValueInfos = billValueInfo.GetEntry(entryKey);
                firstRootEntryValueInfos = rootEntryValueInfos;
            }

            foreach (var groupByLine in lines)
            {
                var oneRowFilterFieldList = groupByLine.ToList();
                // A row containing any field marked NotEntry is filled like a head from the first
                // entry row, or from an empty value set when there are no rows.
                if (oneRowFilterFieldList.Find(f => f.NotEntry) != null)
                {
                    cellFormatters.AddRange(CreateHeadFormatters(groupByLine.ToList(), firstRootEntryValueInfos.Count > 0 ? firstRootEntryValueInfos[0] : null));
                    continue;
                }
                else if (groupByLine.FirstOrDefault() != null && groupByLine.First().NeedTranspose)
                {
                    // Transposed rows page sub entries by root rows; ordinary entries get a single
                    // transpose formatter.
                    if (isSubEntry)
                    {
                        rootEntryFormatters.Add(new Tuple<int, string, List<IFormatter>>(groupByLine.Key, entryKey, CreateSubEntryFormattersForPaging(entryKey, rootEntryValueInfos, groupByLine.ToList(), true)));
                    }
                    else
                    {
                        rootEntryFormatters.Add(new Tuple<int, string, List<IFormatter>>(groupByLine.Key, entryKey, CreateEntryTransposeFormatter(groupByLine.ToList(), rootEntryValueInfos)));
                    }
                    continue;
                }

                // When several nested entries share the row, only the pass for the bottom entry
                // adds a formatter, keyed by the top parent entry, so the row is formatted once
                // even though each of its entities visits it.
                if (fieldsGroupByRowIndex.ContainsKey(groupByLine.Key) && IsEntryAndSubEntryNesting(fieldsGroupByRowIndex[groupByLine.Key], out var subEntryChain))
                {
                    var parentEntry = subEntryChain["BillHead"].First();
                    var bottomEntry = subEntryChain["Bottom"].First();
                    // 保证创建table格式印章的entryKey为bottomEntry 后期的merge方法使用entryKey为bottomEntry
                    if (entryKey.EqualsIgnoreCase(bottomEntry))
                    {
                        rootEntryFormatters.Add(new Tuple<int, string, List<IFormatter>>(groupByLine.Key, parentEntry, CreateEntryNestedFormatters(subEntryChain, fieldsGroupByRowIndex[groupByLine.Key], rootEntryValueInfos, billValueInfo)));
                    }
                }
                else
                {
                    // A row belonging to one entry alone gets a table, group or paged formatter
                    // from CreateEntryFormattersByOneRow.
                    rootEntryFormatters.Add(new Tuple<int, string, List<IFormatter>>(groupByLine.Key, entryKey, CreateEntryFormattersByOneRow(entryKey, groupByLine.ToList(), rootEntryValueInfos)));
                }
            }
        }

        /// <summary>
        /// 单据体与单据体嵌套打印,用TABLE格式贴模板
        /// </summary>
        /// <param name="subEntryChain"></param>
        /// <param name="oneRowfieldList"></param>
        /// <param name="rootEntryValueInfos">第一级单据体</param>
        /// <param name="billValueInfos"></param>
        /// <returns></returns>
        private List<IFormatter> CreateEntryNestedFormatters(Dictionary<string, List<string>> subEntryChain, List<FieldCellInfo> oneRowfieldList, List<BillEntryValueInfo> rootEntryValueInfos,
            BillEntryValueInfo billValueInfos = null)
        {
            // 不考虑单据体有多个下级单据体 这种情况在模板阶段会拦截
            string parentEntry = subEntryChain["BillHead"].First();
            // Flattens the nested data into one row per bottom-level record, each carrying its
            // parents' values, so a single table fills the shared template row.
            string bottomEntry = subEntryChain["Bottom"].First();
            // 创建 最子层级单据体valueInfo
            var subEntryValueInfos = GetEntryValueForNesting(parentEntry, bottomEntry, rootEntryValueInfos);

            // 在到最底层单据体之前的valueInfo附件父级PK,主存储单据PK作为Group By计算合并范围的依据
            subEntryChain.Remove("Bottom");
            // The chain passed in loses its "Bottom" key above; for each remaining key a marker
            // value "MainEntry:key" is added to every row, and MergeEntryCellForNesting later
            // finds these markers by prefix.
            foreach (var v in subEntryValueInfos)
            {
                foreach (var kv in subEntryChain)
                {
                    v.Head.Add(CreateEntryPkValueInfo(kv.Key));
                }
            }
            // 使返回单据值中包含关联单据的数据
            if (billValueInfos != null)
            {
                // Appending the bill head lets head fields on the nested row resolve from each
                // flattened row.
                foreach (var v in subEntryValueInfos)
                {
                    v.Head.AddRange(billValueInfos.Head);
                }
            }
            var formatters = CreateEntryFormattersByOneRow(parentEntry, oneRowfieldList, subEntryValueInfos);

            // Sets MergeEntryCellForNesting as the after-step of every table, whether returned
            // directly or wrapped in a group repeater.
            foreach (var formatter in formatters)
            {
                if ((formatter is RepeaterFormatter))
                {
                    var rpt = formatter as RepeaterFormatter;
                    foreach (var itemFormatter in rpt.Formatters)
                    {
                        if (itemFormatter is TableFormatter<FieldCellInfo, BillEntryValueInfo>)
                        {
                            (itemFormatter as TableFormatter<FieldCellInfo, BillEntryValueInfo>).AfterFormatter = MergeEntryCellForNesting;
                        }
                    }
                }
                else if (formatter is TableFormatter<FieldCellInfo, BillEntryValueInfo>)
                {
                    (formatter as TableFormatter<FieldCellInfo, BillEntryValueInfo>).AfterFormatter = MergeEntryCellForNesting;
                }
            }
            return formatters;
        }

        /// <summary>
        /// Example: key "E1" gives a value with PrimaryKey "MainEntry:E1" and no value; splitting
        /// on ':' later yields "E1" again.
        /// </summary>
        private SimpleCellValueInfo CreateEntryPkValueInfo(string entryKey)
        {
            return new SimpleCellValueInfo(null) { PrimaryKey = string.Format("{0}{1}{2}", EntityConst.MAINENTRY, ":", entryKey) };
        }

        /// <summary>
        /// 取出了特定单据体及其所有下级结构单据体的合集
        /// </summary>
        /// <param name="rootEntryValueInfos"></param>
        /// <param name="subEntryKey"></param>
        /// <returns></returns>
        private List<BillEntryValueInfo> GetSubEntryValueInfos(List<BillEntryValueInfo> rootEntryValueInfos, string subEntryKey, int depth = 1)
        {
            // Unknown sub-entry keys give an empty list. Example: for a chain E (entry), S1, S2,
            // asking for S2 first collects all S1 rows under the given E rows by recursion, then
            // every S2 row under them.
            List<BillEntryValueInfo> res = new List<BillEntryValueInfo>();
            if (_subEntryParentKey.TryGetValue(subEntryKey, out var parentKey))
            {
                List<BillEntryValueInfo> parentValueInfos;
                if (GetEntityType(parentKey) == EntityConst.ENTRY)
                {
                    parentValueInfos = rootEntryValueInfos;
                }
                else
                {
                    // 此处对后续的操作进行加深度的限制 保险起见
                    RecursionLimitUtils.Run(ref depth, 100, "ExportData.GetSubEntryValueInfos", null);
                    // Before each deeper call, depth is passed by reference to
                    // RecursionLimitUtils.Run with a limit of 100.
                    parentValueInfos = GetSubEntryValueInfos(rootEntryValueInfos, parentKey, depth);
                }

                foreach (var v in parentValueInfos)
                {
                    res.AddRange(v.GetEntry(subEntryKey));
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the bill's rows of the entry at the top of the sub entry's chain.
        /// </summary>
        private List<BillEntryValueInfo> GetSubEntryRootValueInfo(BillEntryValueInfo billValueInfo, string subEntryKey)
        {
            var entryKey = GetRootEntryKey(subEntryKey);
            return billValueInfo.GetEntry(entryKey);
        }

        /// <summary>
        /// Walks the parent map upward until a parent of entry type is found; for a key that has no
        /// parent entry TryGetValue leaves parentKey null, so null is returned.
        /// </summary>
        private string GetRootEntryKey(string subEntryKey, int depth = 1)
        {
            if (_subEntryParentKey.TryGetValue(subEntryKey, out var parentKey))
            {
                if (GetEntityType(parentKey) == EntityConst.ENTRY)
                {
                    return parentKey;
                }
                else
                {
                    // 此处对后续的操作进行加深度的限制 保险起见
                    RecursionLimitUtils.Run(ref depth, 100, "ExportData.GetRootEntryKey", null);
                    return GetRootEntryKey(parentKey, depth);
                }
            }
            else
            {
                return parentKey;
            }
        }

        /// <summary>
        /// A single transpose formatter covering all given rows.
        /// </summary>
        private List<IFormatter> CreateEntryTransposeFormatter(List<FieldCellInfo> fieldCellInfos, List<BillEntryValueInfo> entryValueInfos)
        {
            return new List<IFormatter>()
            {
                new TransposeFormatter<FieldCellInfo, BillEntryValueInfo>(fieldCellInfos, entryValueInfos, LoadFieldValue)
            };
        }

        /// <summary>
        /// Merges parent-level columns of a nested table so each parent spans the rows of its
        /// children, then runs the group and same-value merges.
        /// </summary>
        private void MergeEntryCellForNesting(TableFormatter<FieldCellInfo, BillEntryValueInfo> table, SheetAdapter adapter)
        {
            var vals = table.DataSource;
            var fields = table.CellParameters;

            if (vals != null && vals.Count > 1 && fields != null && fields.Count > 0)
            {
                // The parent markers added by CreateEntryNestedFormatters are read from the first
                // row only.
                var tmpValues = vals.First().Head.FindAll(h => h.PrimaryKey.StartsWith(EntityConst.MAINENTRY, StringComparison.OrdinalIgnoreCase));

                foreach (var headParent in tmpValues)
                {
                    if (headParent != null)
                    {
                        var primaryKeyList = headParent.PrimaryKey.Split(':');
                        if (primaryKeyList.Length > 1)
                        {
                            var mainEntry = primaryKeyList[1];

                            var targetFields = fields.FindAll(i => i.EntityKey.EqualsIgnoreCase(mainEntry));
                            if (targetFields.Count == 0)
                            {
                                continue;
                            }

                            // The row the adapter returns for the fields' template row index is
                            // taken as the last data row, and the table's rows are the vals.Count
                            // rows ending there; with RowNum 14 and 5 rows that is rows 10 to 14.
                            var firstRow = adapter.GetRow(targetFields.First().RowIndex);
                            if (firstRow == null)
                            {
                                continue;
                            }

                            int lastRowNum = firstRow.RowNum;
                            int firstRowNum = lastRowNum - vals.Count + 1;
                            if(firstRowNum < 0)
                            {
                                continue;
                            }

                            var fieldInfo = FieldCellInfo.CreateInnerIdInfo(mainEntry);
                            // Rows are grouped by their parent's inner id in order of first
                            // appearance; null rows get a new GUID each, so they never share a
                            // group.
                            var tmpGroups = vals.GroupBy(d =>
                            {
                                if (d != null)
                                {
                                    return d.GetCellValueInfo(fieldInfo).Value;
                                }
                                else
                                {
                                    return Guid.NewGuid().ToString();
                                }
                            }).ToList();

                            foreach (var val in tmpGroups)
                            {
                                // Example: groups of 3, 1 and 2 rows starting at row 10 merge rows
                                // 10 to 12, leave row 13 alone and merge rows 14 to 15.
                                int nextLastRowNum = (firstRowNum + val.Count()) - 1;
                                if (nextLastRowNum > firstRowNum)
                                {
                                    foreach (var f in targetFields)
                                    {
                                        if (f.NotMergeForNesting)
                                        {
                                            continue;
                                        }
                                        object currValue = null;
                                        if (val.FirstOrDefault() != null)
                                        {
                                            currValue = val.FirstOrDefault().GetCellValueInfo(f).Value;
                                        }
                                        // Fields marked NotMergeForNesting are skipped; the others
                                        // merge with the value of the group's first row.
                                        MergeEntryCell(adapter, firstRowNum, nextLastRowNum, f.ColumnIndex, currValue);
                                    }
                                }

                                firstRowNum = nextLastRowNum + 1;
                            }
                        }
                    }
                }
            }

            // Continues with group merging, which in turn runs the same-value merging.
            MergeEntryCellForGroup(table, adapter);
        }

        /// <summary>
        /// A range of one row or a reversed range is left unmerged. Image values are written again
        /// after the merge.
        /// </summary>
        private void MergeEntryCell(SheetAdapter adapter, int firstRowNum, int lastRowNum, int colNum, object value)
        {
            if (lastRowNum <= firstRowNum)
            {
                return;
            }

            // 对模板形状的合并，受到打印时候旧数据残留问题的影响
            adapter.Sheet.AddOrExpandMergedRegion(firstRowNum, lastRowNum, colNum, colNum);
            // 由于NPOI的原因，合并单元格要使用开始值的话，如果是二进制，需要将二进制写在第一行
            if (value is byte[])
            {
                ResetMergedReionImage(adapter.Sheet, firstRowNum, lastRowNum, colNum, colNum, value as byte[]);
            }
        }

        /// <summary>
        /// Clears pictures in the merged block, widening the cleared columns by the first cell's
        /// column span when it has one, then writes the image into the block's first cell.
        /// </summary>
        private void ResetMergedReionImage(ISheet sheet, int firstRowNum, int lastRowNum, int firstColNum, int lastColNum, byte[] image)
        {
            IRow FirstRow = sheet.GetRow(firstRowNum);
            if (FirstRow != null)
            {
                ICell Cell = FirstRow.GetOrCreateCell(firstColNum);
                // 图片由图片对象包，对象中已经包含图片的高度和宽度，所以下方使用默认列宽和默认行高，进行当前区域的清理
                // 如果不使用默认列宽和默认行高,则会出现第二张图片覆盖第一张新导出图片的状况
                if (Cell != null && Cell.GetSpan() != null)
                {
                    int defaultWidth = Cell.GetSpan().ColSpan;
                    sheet.RemovePictures(firstRowNum, lastRowNum + 1, firstColNum, lastColNum + defaultWidth);
                }
            }
            else
            {
                sheet.RemovePictures(firstRowNum, lastRowNum, firstColNum, lastColNum);
            }
            IRow ToInsertRow = sheet.GetRow(firstRowNum);
            if (ToInsertRow != null)
            {
                var Cell = ToInsertRow.GetOrCreateCell(firstColNum);
                // The negated export flag is passed as text in DataFormat along with the image
                // bytes.
                Cell.SetValue(new CellValueInfo() { Value = image, DataFormat = (!IsForExportAction).ToString() });
            }
        }

        /// <summary>
        /// Inside a group table all rows share the group values, so each NeedGroup and
        /// MergeForGroup column is merged over the whole block; a 4-row table ending at row 20
        /// merges rows 17 to 20.
        /// </summary>
        private void MergeEntryCellForGroup(TableFormatter<FieldCellInfo, BillEntryValueInfo> table, SheetAdapter adapter)
        {
            var vals = table.DataSource;
            var fields = table.CellParameters;
            if (vals != null && vals.Count > 1 && fields != null && fields.Count > 0)
            {
                var groupParameters = fields.FindAll(f => f.NeedGroup && f.MergeForGroup);
                if (groupParameters != null && groupParameters.Count > 0)
                {
                    int firstRowIndex = groupParameters.First().RowIndex;
                    var firstRow = adapter.GetRow(firstRowIndex);
                    if (firstRow != null)
                    {
                        //sheet第一行对应的索引 
                        int lastRowNum = firstRow.RowNum;
                        int firstRowNum = lastRowNum - vals.Count + 1;
                        foreach (var f in groupParameters)
                        {
                            object currValue = null;
                            if (vals.FirstOrDefault() != null)
                            {
                                currValue = vals.First().GetCellValueInfo(f).Value;
                            }
                            MergeEntryCell(adapter, firstRowNum, lastRowNum, f.ColumnIndex, currValue);
                        }
                    }
                }
            }
            MergeEntryCellForSame(table, adapter);
        }

        /// <summary>
        /// 从offsetEntryKey层级开始包裹数据到对应rootEntryKey的数据中
        /// </summary>
        /// <param name="rootEntryKey"></param>
        /// <param name="bottomEntryKey"></param>
        /// <param name="rootEntryValues">根单据体的数据集合</param>
        /// <returns>返回最底层的包裹了全部上级数据的单据体数据集合</returns>
        private List<BillEntryValueInfo> GetEntryValueForNesting(string rootEntryKey, string bottomEntryKey, List<BillEntryValueInfo> rootEntryValues)
        {
            // Builds the key path from the bottom entry up to the root. Example: bottom S2 with
            // parent S1 whose parent is the root E gives [E, S1, S2].
            var entryKeyList = new List<string>();
            entryKeyList.Add(bottomEntryKey);
            string currentKey = bottomEntryKey;
            string tmpKey;
            // The walk stops early when a key has no parent; the path then does not begin with the
            // root, the list stays empty and the result is empty.
            while (!entryKeyList.Contains(rootEntryKey))
            {
                if (!_subEntryParentKey.TryGetValue(currentKey, out tmpKey))
                {
                    break;
                }
                entryKeyList.Insert(0, tmpKey);
                currentKey = tmpKey;
            }

            var parentValueInfos = new List<BillEntryValueInfo>();
            foreach (var entryKey in entryKeyList)
            {
                // The root level is seeded with the given rows; each further level replaces the
                // list with the child rows carrying their parents' values.
                if (entryKey.EqualsIgnoreCase(rootEntryKey))
                {
                    parentValueInfos.AddRange(rootEntryValues);
                }
                else
                {
                    // 由此处了解到 BillEntryValueInfo存储的是 父级单据体及父级单据PK+当前单据体ID和单据编码

                    //当前valueinfo为父级   子value为当前entryKey
                    parentValueInfos = GetSubEntryValueInfoWithParentHead(parentValueInfos, entryKey);
                }
            }
            return parentValueInfos;
        }

        /// <summary>
        /// 把父单据体的valueinfo和其子单据体的值包裹在一起
        /// </summary>
        /// <param name="parentValueInfos"></param>
        /// <param name="subEntryKey"></param>
        /// <returns></returns>
        private List<BillEntryValueInfo> GetSubEntryValueInfoWithParentHead(List<BillEntryValueInfo> parentValueInfos, string subEntryKey)
        {
            // Produces one row per child record, each child's head extended with its parent's head
            // items.
            var res = new List<BillEntryValueInfo>();
            foreach (var parentValueInfo in parentValueInfos)
            {
                var subEntrys = parentValueInfo.GetEntry(subEntryKey);
                if (subEntrys.Count == 0)
                {
                    // A parent with no children is kept as its own row so it still prints.
                    res.Add(parentValueInfo);
                }
                else
                {
                    foreach (var subEntry in subEntrys)
                    {
                        // The child's own head list is extended, so the change is visible wherever
                        // that child object is used later.
                        subEntry.Head.AddRange(parentValueInfo.Head);
                        res.Add(subEntry);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// 判断单据体及下级结构单据体的嵌套关系
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        private bool IsEntryAndSubEntryNesting(List<FieldCellInfo> fields, out Dictionary<string, List<string>> subEntryChain)
        {
            string parentEntry = null;
            string bottomEntry = null;
            subEntryChain = null;

            // 重复值用Distinct筛掉了
            var entryList = fields.Where(f => !string.IsNullOrWhiteSpace(f.EntityKey)).Select(f => f.EntityKey).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(key => (GetEntityType(key) == EntityConst.ENTRY) || (GetEntityType(key) == EntityConst.SUBSUBENTRY));

            // Nesting needs at least two distinct entry or sub-entry entities on the row.
            if (entryList.Count() > 1)
            {
                const string topFlag = "BillHead";
                // Example: S1 under entry E and S2 under S1 give the chain {BillHead:[E], E:[S1],
                // S1:[S2]}; the loop below then reaches S2 as bottom and returns true.
                subEntryChain = GetSubEntryChain(entryList.Where(e => !(GetEntityType(e) == EntityConst.ENTRY)), topFlag);

                if (subEntryChain.ContainsKey(topFlag) && subEntryChain[topFlag].Count == 1)
                {
                    parentEntry = subEntryChain[topFlag].First();
                    // Every level must have exactly one child; a parent with two children on the
                    // row ends the check with false.
                    if (subEntryChain[parentEntry].Count == 1)
                    {
                        subEntryChain["Bottom"] = subEntryChain[parentEntry];
                        bottomEntry = subEntryChain[parentEntry].First();
                        while (subEntryChain.ContainsKey(bottomEntry))
                        {
                            if (subEntryChain[bottomEntry].Count == 1)
                            {
                                subEntryChain["Bottom"] = subEntryChain[bottomEntry];
                                bottomEntry = subEntryChain[bottomEntry].First();
                            }
                            else
                            {
                                parentEntry = null;
                                bottomEntry = null;
                                return false;
                            }
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Groups the keys by parent, with keys lacking a parent placed under topFlag, and repeats
        /// on the parent keys until topFlag appears, merging each level's lists without duplicates.
        /// </summary>
        private Dictionary<string, List<string>> GetSubEntryChain(IEnumerable<string> entryList, string topFlag, int depth = 1)
        {
            // Key : Parent Entry, [Entry Key]
            var tmpDic = entryList.GroupBy(e => _subEntryParentKey.ContainsKey(e) ? _subEntryParentKey[e] : topFlag)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            if (tmpDic.Count > 0)
            {
                // Each round asks for the parents of the current keys, so the map gains one level
                // per round until a key without a parent is reached.
                while (!tmpDic.ContainsKey(topFlag))
                {
                    RecursionLimitUtils.Run(ref depth, 100, "ExportData.GetSubEntryChain", null);
                    var valueDic = GetSubEntryChain(tmpDic.Keys, topFlag, depth);
                    foreach (var kv in valueDic)
                    {
                        if (tmpDic.ContainsKey(kv.Key))
                        {
                            tmpDic[kv.Key].AddRange(kv.Value);
                        }
                        else
                        {
                            tmpDic[kv.Key] = kv.Value;
                        }

                        // 由于存在参与计算的单据体可能出现重复列记录问题，所以需要在这里对value的list进行Distinct操作
                        tmpDic[kv.Key] = tmpDic[kv.Key].Distinct().ToList();
                    }
                }
            }

            return tmpDic;
        }

        /// <summary>
        /// 创建单据头部映射
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="valueInfo"></param>
        /// <returns></returns>
        private List<IFormatter> CreateHeadFormatters(List<FieldCellInfo> fields, BillEntryValueInfo valueInfo)
        {
            // A null row is replaced by an empty value set so every field still gets a formatter.
            var formatters = new List<IFormatter>();
            if (valueInfo == null)
            {
                valueInfo = new BillEntryValueInfo(string.Empty);
            }
            foreach (var fieldCellInfo in fields)
            {
                formatters.Add(new CellFormatter(fieldCellInfo, valueInfo.GetCellValueInfo(fieldCellInfo)));
            }
            return formatters;
        }

        /// <summary>
        /// 创建单据体内,一行所有字段的组合
        /// </summary>
        /// <param name="entryKey"></param>
        /// <param name="oneRowfieldList">一行内所有字段的集合</param>
        /// <param name="rootEntryValueInfos">根单据体数据集合</param>
        /// <returns></returns>
        private List<IFormatter> CreateEntryFormattersByOneRow(string entryKey, List<FieldCellInfo> oneRowfieldList, List<BillEntryValueInfo> rootEntryValueInfos)
        {
            // Builds the formatters for one template row of an entry or sub entry, choosing
            // sub-entry expansion, sub-entry paging or the ordinary table path.
            var formatters = new List<IFormatter>();
            if (oneRowfieldList.Count > 0)
            {
                // Without paging, each root row is replaced by its sub rows of this entry, in
                // root-row order.
                if (GetEntityType(entryKey) == EntityConst.SUBSUBENTRY && !_paging)
                {
                    // 经过以下转折之后，rootEntryValueInfos变成了指定子分录的ValueInfo集合
                    var tmpRootEntryValueInfos = new List<BillEntryValueInfo>();
                    foreach (var rootValueInfo in rootEntryValueInfos)
                    {
                        tmpRootEntryValueInfos.AddRange(GetSubEntryValueInfos(new List<BillEntryValueInfo>() { rootValueInfo }, entryKey));
                    }
                    rootEntryValueInfos = tmpRootEntryValueInfos;
                }

                if (GetEntityType(entryKey) == EntityConst.SUBSUBENTRY && _paging)
                {
                    // With paging, pages are counted on root rows and each page gathers the sub
                    // rows under them.
                    formatters.AddRange(CreateSubEntryFormattersForPaging(entryKey, rootEntryValueInfos, oneRowfieldList));
                }
                else
                {
                    formatters.AddRange(CreateEntryFormatters(entryKey, oneRowfieldList, rootEntryValueInfos));
                }
            }
            return formatters;
        }

        private List<IFormatter> CreateSubEntryFormattersForPaging(string subEntryKey, List<BillEntryValueInfo> rootEntryValueInfos, List<FieldCellInfo> fields, bool transpose = false)
        {
            var formatters = new List<IFormatter>();
            // Paging of sub-entries is done on the root rows. For example, 12 root rows at 5 per
            // page give 3 pages (5, 5, 2 root rows), and each page then collects all sub rows
            // under its root rows, so a page can hold more than 5 sub rows. With no root rows
            // there is still one empty page, as for an empty entry.
            var total = Math.Max(1, (int)Math.Ceiling(rootEntryValueInfos.Count * 1.0 / _rowPerPage));
            for (int i = 0; i < total; i++)
            {
                var vals = rootEntryValueInfos.Skip(_rowPerPage * i).Take(_rowPerPage).ToList();
                var list = new List<BillEntryValueInfo>();
                foreach (var val in vals)
                {
                    list.AddRange(GetSubEntryValueInfos(new List<BillEntryValueInfo>() { val }, subEntryKey));
                }
                // Transposed rows get one transpose formatter per page; other rows get the
                // ordinary entry formatters for that page's sub rows.
                if (transpose)
                {
                    formatters.AddRange(CreateEntryTransposeFormatter(fields, list));
                }
                else
                {
                    formatters.AddRange(CreateEntryFormatters(subEntryKey, fields, list));
                }
            }
            return formatters;
        }

        /// <summary>
        /// 字段项  包含单据体的key
        /// 多层的情况分析
        /// </summary>
        /// <param name="entryKey"></param>
        /// <param name="fieldList"></param>
        /// <param name="entryValueInfos"></param>
        /// <returns></returns>
        private IEnumerable<IFormatter> CreateEntryFormatters(string entryKey, List<FieldCellInfo> fieldList, List<BillEntryValueInfo> entryValueInfos)
        {
            // Three cases: a row inside a group area is repeated per group, a paged entry row is
            // split into one table per page, and any other row gets one table of all rows.
            var formatters = new List<IFormatter>();
            var groupBys = new List<string>();

            int groupBegin = 0;
            int groupEnd = 0;
            if (EntryNeedGroup(fieldList[0].RowIndex, ref groupBegin, ref groupEnd))
            {
                //单据体行与排序总和 应该为List<FieldCellInfo> 用于排序判断
                var groupFields = from l in fieldList where l.NeedGroup orderby l.ColumnIndex select l;

                // Rows are grouped by the joined values of the group fields, taken in column
                // order; groups keep the order in which they first appear.
                var groups = from v in entryValueInfos group v by GetEntrySortValue(v, groupFields);
                var tables = new List<IFormatter>();
                foreach (var g in groups)
                {
                    // Each group table merges its grouped columns after formatting, through
                    // MergeEntryCellForGroup.
                    tables.Add(CreateTableFormatter(fieldList, g.ToList()));
                    (tables.Last() as TableFormatter<FieldCellInfo, BillEntryValueInfo>).AfterFormatter = MergeEntryCellForGroup;
                }
                // With no rows one empty table is still added so the template row is formatted.
                if (tables.Count == 0)
                {
                    tables.Add(CreateTableFormatter(fieldList, null));
                }
                // The repeater repeats the rows between the group markers once per group table.
                formatters.Add(new RepeaterFormatter(groupBegin, groupEnd, tables));
            }
            else if (_paging && GetEntityType(entryKey) != EntityConst.SUBSUBENTRY)
            {
                // Example: 12 rows at 5 per page give 3 tables with 5, 5 and 2 rows; with filling
                // on the last one gets 3 null rows to reach 5.
                if (_rowPerPage > 0 && entryValueInfos.Count > 0)
                {
                    var totalPage = (int)Math.Ceiling(entryValueInfos.Count * 1.0 / _rowPerPage);
                    for (int i = 0; i < totalPage; i++)
                    {
                        var list = entryValueInfos.Skip(_rowPerPage * i).Take(_rowPerPage).ToList();
                        if (i == totalPage - 1 && list.Count < _rowPerPage && _fillEmptyDataForPaging)
                        {
                            // 组织一个空数据进去给RepeaterFormatter去处理
                            var lessRow = _rowPerPage - list.Count;
                            for (int j = 0; j < lessRow; j++)
                            {
                                list.Add(null);
                            }
                        }
                        formatters.Add(CreateTableFormatter(fieldList, list));
                    }
                }
                else
                {
                    // 相比等于0的情况，少了一层包裹
                    formatters.Add(CreateTableFormatter(fieldList, entryValueInfos));
                }
            }
            else
            {
                formatters.Add(CreateTableFormatter(fieldList, entryValueInfos));
            }

            return formatters;
        }

        /// <summary>
        /// The table's template row is the first field's row; same-value merging is the default
        /// after-step, and the group and nesting steps set elsewhere end by calling it.
        /// </summary>
        private IFormatter CreateTableFormatter(List<FieldCellInfo> fields, IList<BillEntryValueInfo> datas)
        {
            return new TableFormatter<FieldCellInfo, BillEntryValueInfo>(fields.First().RowIndex, fields, datas, LoadFieldValue)
            {
                AfterFormatter = MergeEntryCellForSame
            };
        }

        /// <summary>
        /// Merges runs of equal consecutive values in MergeForSame columns over the table's rows,
        /// which end at the row the adapter returns for the template row.
        /// </summary>
        private void MergeEntryCellForSame(TableFormatter<FieldCellInfo, BillEntryValueInfo> table, SheetAdapter adapter)
        {
            var vals = table.DataSource;
            var fields = table.CellParameters;
            if (vals == null || fields == null || vals.Count < 2 || fields.Count == 0)
            {
                return;
            }
            fields = fields.FindAll(f => f.MergeForSame);
            if (fields.Count == 0)
            {
                return;
            }
            var firstRow = adapter.GetRow(fields.First().RowIndex);
            if (firstRow == null)
            {
                return;
            }
            var lastRowNum = firstRow.RowNum;
            var firstRowNum = lastRowNum - vals.Count + 1;
            foreach (var f in fields)
            {
                // 考虑到分组呢，Count为0的情况下
                object lastValue = null;
                if (vals.FirstOrDefault() != null)
                {
                    lastValue = vals.First().GetCellValueInfo(f).Value;
                }
                var startRow = firstRowNum;
                var endRow = startRow;

                for (int i = 1; i < vals.Count; i++)
                {
                    /**
                     * 改为索引的方式，避免模板企图造成的非连续性的单据体数据，导致数据产生偏差的问题
                     * 考虑到忽略单据体中非期望索引的情况
                     */
                    //因为sheet中的列是连续的 所以用vals.count
                    endRow = firstRowNum + i;
                    // Example: values A, A, B, B, B on rows 10 to 14 merge rows 10 to 11 when B
                    // first appears and rows 12 to 14 on the last row.
                    object currValue = null;
                    if (vals[i] != null)
                    {
                        currValue = vals[i].GetCellValueInfo(f).Value;
                    }
                    // A null value never equals the previous one, so null rows break a run.
                    if (currValue != null && currValue.Equals(lastValue))
                    {
                        if (endRow == lastRowNum && startRow < endRow)
                        {
                            MergeEntryCell(adapter, startRow, endRow, f.ColumnIndex, lastValue);
                        }
                        continue;
                    }
                    else
                    {
                        MergeEntryCell(adapter, startRow, endRow - 1, f.ColumnIndex, lastValue);
                        startRow = endRow;
                        lastValue = currValue;
                    }
                }
            }
        }

        /// <summary>
        /// Blank or unknown keys give -1, which no entity constant matches.
        /// </summary>
        private int GetEntityType(string key)
        {
            if (!key.IsNullOrEmptyOrWhiteSpace() && _formEntityType.ContainsKey(key.ToLower()))
            {
                return _formEntityType[key.ToLower()];
            }
            return -1;
        }

        /// <summary>
        /// 这部分格式化是与单据信息有关
        /// </summary>
        /// <param name="templateSheet"></param>
        /// <param name="dctFields"></param>
        /// <param name="valueInfo"></param>
        private void AfterFormat(ISheet templateSheet, Dictionary<string, List<FieldCellInfo>> dctFields,
            BillEntryValueInfo valueInfo)
        {
            // header footer
            FormatHeaderFooter(templateSheet, valueInfo);

            // Then re-sets page breaks, processes formulas and parameters and adds the watermark.
            AfterFormat(templateSheet);
        }

        /// <summary>
        /// Replaces placeholders in headers and footers with this bill's values through
        /// RelpaceTemplateStringByValue.
        /// </summary>
        private void FormatHeaderFooter(ISheet templateSheet, BillEntryValueInfo billValueInfo)
        {
            var formatter = new HeaderFooterFormatter<BillEntryValueInfo>(billValueInfo, this.RelpaceTemplateStringByValue);
            formatter.Format(new SheetAdapter(templateSheet));
        }

        /// <summary>
        /// Copies the Template and EntryFilters sheets from the template bytes into the given
        /// workbook.
        /// </summary>
        private void AddTemplateSheetToWb(IWorkbook wb, byte[] template)
        {
            var twb = WorkbookExtend.LoadWorkbook(template);
            wb.CloneSheetFromOtherWb(twb, "Template", "");
            wb.CloneSheetFromOtherWb(twb, "EntryFilters", "");
        }

        /// <summary>
        /// Example: {"T1":"1,2","T2":"2,3"} fills dctIds with T1 to [1,2] and T2 to [2,3] and
        /// returns {1,2,3}; a blank value gives an empty list.
        /// </summary>
        private HashSet<string> GetPKHashSet(Dictionary<string, string> billPks, ref Dictionary<string, List<string>> dctIds)
        {
            var pkHashSet = new HashSet<string>();

            foreach (var pair in billPks)
            {
                var ids = new List<string>();
                if (!string.IsNullOrWhiteSpace(pair.Value))
                {
                    ids = pair.Value.Split(',').ToList();
                }

                dctIds[pair.Key] = ids;

                foreach (var id in ids)
                {
                    pkHashSet.Add(id);
                }
            }
            return pkHashSet;
        }

        /// <summary>
        /// Turns paging off when an entry row lies inside a group area or an entry has a transposed
        /// field, and also in continuous mode; the loop stops once paging is off.
        /// </summary>
        private void ResetPaging(Dictionary<string, List<FieldCellInfo>> dctFields)
        {

            foreach (var kv in dctFields)
            {
                if (!_paging)
                {
                    break;
                }
                var entityType = GetEntityType(kv.Key);
                // Only entry-type entities are checked for group areas; one field in a group area
                // is enough.
                if (entityType != EntityConst.SUBSUBENTRY && entityType == EntityConst.ENTRY)
                {
                    var groupBegin = 0;
                    var groupEnd = 0;
                    if (kv.Value.Count > 0)
                    {
                        foreach (var d in kv.Value)
                        {
                            if (EntryNeedGroup(d.RowIndex, ref groupBegin, ref groupEnd))
                            {
                                _paging = false;
                                break;
                            }
                        }
                    }
                }
                if (kv.Value.Find(cell => cell.NeedTranspose) != null && GetEntityType(kv.Key) == EntityConst.ENTRY)
                {
                    _paging = false;
                    break;
                }
            }
            
            // 续打的打印方式，还没有想到批量处理分页的问题，所以先忽略分页处理
            if (_seriesPrintIntervalType == 1)
            {
                _paging = false;
            }
        }

        /// <summary>
        /// Cleans the name and, if sheets with names starting with it already exist, adds "_" and
        /// their count.
        /// </summary>
        private void RenameSheet(ISheet sheet, string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }
            // These characters are not allowed in sheet names, so they are removed before the
            // names are compared.
            name = name.Replace("\\", "").Replace("/", "").Replace("?", "")
                .Replace("*", "").Replace("[", "").Replace("]", "").Replace(":", "");

            // Counting uses StartsWith, ignoring case: with "SO001" present the new sheet gets
            // "SO001_1", and with "SO001" and "SO001_1" present it gets "SO001_2".
            int num = 0;
            for (int i = 0; i < sheet.Workbook.NumberOfSheets; i++)
            {
                var s = sheet.Workbook.GetSheetAt(i);
                if (s != null && s.SheetName.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    num++;
                }
            }
            if (num > 0)
            {
                name = name + "_" + num;
            }
            // A name longer than 31 characters is replaced by the first 31 digits of a new GUID,
            // so it no longer carries the bill number.
            if (name.Length > 31)
            {
                name = Guid.NewGuid().ToString("N").Substring(0, 31);
            }
            sheet.ReName(name);
        }

        /// <summary>
        /// Writes the head cells and page count once, then builds one part per page from each entry
        /// row's page formatters and repeats the template once per page, separated by page breaks
        /// or empty rows.
        /// </summary>
        private void ProcessPagingFormatter(ISheet sheet, List<IFormatter> cellFormatters, List<Tuple<int, string, List<IFormatter>>> entryFormatters)
        {
            var ad = new SheetAdapter(sheet);

            // template mode of cells which need be placed in first row
            foreach (var f in cellFormatters)
            {
                // Head cells are written into the template before repetition, so every page copy
                // shows them.
                f.Format(ad);
            }

            entryFormatters = entryFormatters.OrderBy(t => t.Item1).ToList();

            // 单据体最大行数
            var maxEachPageRows = entryFormatters.IsEmpty() ? 0 : entryFormatters.OrderByDescending(kv => kv.Item3.Count).Select(kv => kv.Item3.Count).Take(1).ToList()[0];

            // The page count is the largest number of page formatters among the entry rows.
            var pageCountFormatters = CreateSameValueCellFormatters(_pageCountFields, maxEachPageRows);

            foreach (var f in pageCountFormatters)
            {
                f.Format(ad);
            }

            var cellFormat = new List<IFormatter>();
            // Example: entry A with 3 pages and entry B with 1 page give 3 parts; pages 2 and 3
            // get an empty clone of B's table so B's rows stay in place.
            for (int i = 0; i < maxEachPageRows; i++)
            {
                var formatters = new List<IFormatter>();
                formatters.AddRange(CreateSameValueCellFormatters(_pageNumberFields, i + 1));

                foreach (var kv in entryFormatters)
                {
                    var eachPageFormatters = kv.Item3;

                    if (i < eachPageFormatters.Count)
                    {
                        formatters.Add(eachPageFormatters[i]);
                    }
                    else
                    {
                        if (eachPageFormatters[0] is TableFormatter<FieldCellInfo, BillEntryValueInfo>)
                        {
                            formatters.Add((eachPageFormatters[0] as TableFormatter<FieldCellInfo, BillEntryValueInfo>).CloneWithoutData());
                        }
                        else
                        {
                            formatters.Add(eachPageFormatters[0]);
                        }
                    }
                }


                cellFormat.Add(new PartFormatter(formatters));
            }

            // 分隔方式为分页符时，插入分页符而不填补空白行
            if (_pagingDivider == PagingDivider.RowBreak)
            {
                // The repeat covers the whole used sheet, or only the copy range when copy markers
                // exist.
                var repeater = new RepeaterFormatter(0, sheet.GetActualLastRowNum(), cellFormat);
                if (_copyBeginIndex < _copyEndIndex)
                {
                    repeater = new RepeaterFormatter(_copyBeginIndex, _copyEndIndex, cellFormat);
                    ad.CopyBeginIndex = this._copyBeginIndex;
                    ad.CopyEndIndex = this._copyEndIndex;
                    repeater.FormatAndAddRowBreak(ad, true);
                }
                else
                {
                    repeater.FormatAndAddRowBreak(ad);
                }

            }
            else
            {
                // Other dividers separate pages with _pagingDividerRowCount empty rows.
                AppendEmptyRowAndRepeatTemplate(ad, cellFormat, _pagingDividerRowCount);
            }
        }

        /// <summary>
        /// Puts all head and entry formatters into one part and applies it once over the whole
        /// sheet or the copy range.
        /// </summary>
        private void ProcessFormatter(ISheet sheet, List<IFormatter> cellFormatters, List<Tuple<int, string, List<IFormatter>>> entryFormatters)
        {
            MergeFormattersBeforeFormat(sheet, cellFormatters, entryFormatters);
            var ad = new SheetAdapter(sheet);
            var formatters = new List<IFormatter>();

            formatters.Add(new PartFormatter(cellFormatters));
            var repeater = new RepeaterFormatter(0, sheet.GetActualLastRowNum(), formatters);

            if (_copyBeginIndex < _copyEndIndex)
            {
                repeater = new RepeaterFormatter(_copyBeginIndex, _copyEndIndex, formatters);
                ad.CopyBeginIndex = this._copyBeginIndex;
                ad.CopyEndIndex = this._copyEndIndex;
                repeater.FormatExistFlagRow(ad, true);
            }
            else
            {
                repeater.FormatExistFlagRow(ad);
            }
        }

        /// <summary>
        /// 单据体按所在行排序后，合并到单元格格式化器中
        /// </summary>
        /// <param name="entryFormatters"></param>
        private void MergeFormattersBeforeFormat(ISheet sheet, List<IFormatter> cellFormatters, List<Tuple<int, string, List<IFormatter>>> entryFormatters)
        {
            // The sorting works on a local copy; the entry formatters are appended to the caller's
            // cell formatter list in row order.
            entryFormatters = entryFormatters.OrderBy(t => t.Item1).ToList();
            foreach (var formatterGroup in entryFormatters)
            {
                cellFormatters.AddRange(formatterGroup.Item3);
            }
        }

        /// <summary>
        /// 应用格式之后的动作
        /// NPOI行下移动时，分页符不会跟随变化，所以这里需要对分页符进行处理
        /// </summary>
        /// <param name="sheet"></param>
        private void AfterFormat(ISheet sheet)
        {
            // The breaks are copied and sorted before removal so they can be set back in ascending
            // row order.
            List<int> rowBreaks = new List<int>(sheet.RowBreaks);
            rowBreaks.Sort();

            foreach (int rowBreak in sheet.RowBreaks)
            {
                sheet.RemoveRowBreak(rowBreak);
            }

            foreach (int rowBreak in rowBreaks)
            {
                sheet.SetRowBreak(rowBreak);
            }

            // 前序渲染之后可以强制性立即重新计算公式运算值
            sheet.ForceFormulaRecalculation = true;

            // Formulas and parameters are processed after all values are written.
            ProcessCell(sheet);

            // A sheet that is not an XSSFSheet reaches AddWatermark as null.
            AddWatermark(sheet as XSSFSheet);
        }

        /// <summary>
        /// 添加水印
        /// </summary>
        /// <param name="sheet"></param>
        private void AddWatermark(XSSFSheet sheet)
        {
            // The config is fetched for the export action or the print action, depending on
            // IsForExportAction.
            if (_jsonObject == null)
            {
                ExcelPrintAction excelPrintAction = IsForExportAction ? ExcelPrintAction.Export : ExcelPrintAction.Print;
                _jsonObject = _dataProvider.GetExcelNPWatermarkConfig(excelPrintAction);
            }

            Watermark exportDatas = new Watermark();
            exportDatas.Add(sheet, _jsonObject);
        }

        /// <summary>
        /// 处理单元格中的公式与参数
        /// </summary>
        /// <param name="sheet"></param>
        private void ProcessCell(ISheet sheet)
        {
            // Visits every cell of every existing row up to the last row, processing formulas
            // first and then parameters with the instance's invoke type.
            if (sheet == null)
            {
                return;
            }

            for (int i = 0; i <= sheet.LastRowNum; i++)
            {
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    foreach (var cell in row.Cells)
                    {
                        cell.ProcessFormula();
                        ParameterHandler.Process(cell, InvokeType);
                    }
                }
            }
        }

        /// <summary>
        /// Hides, for each group repeater, the template row of its first table and the blank rows
        /// after it up to the repeater's end row.
        /// </summary>
        private void HideDetailRowBetweenGroupArea(ISheet newSheet, List<RepeaterFormatter> repts)
        {
            foreach (var rpt in repts)
            {
                HideDetailRowBetweenGroupArea(newSheet, rpt.StartRowIndex, rpt.EndRowIndex, (rpt.Formatters[0] as TableFormatter<FieldCellInfo, BillEntryValueInfo>).TemplateRowIndex);
            }
        }

        private void HideDetailRowBetweenGroupArea(ISheet sheet, int startRowIndex, int endRowIndex, int templateRowIndex)
        {
            // 隐藏开始行之后的模板行，使得为空的满足隐藏条件
            IRow r = null;

            // 隐藏模板行
            r = sheet.GetRow(templateRowIndex);
            HideRow(r);

            // 隐藏之后为null的行
            for (int i = templateRowIndex + 1; i < endRowIndex; i++)
            {
                // A row stays visible if any cell is not blank or has text; missing rows are
                // created so they can be hidden.
                bool hide = true;
                r = sheet.GetRow(i);
                if (r == null)
                {
                    r = sheet.CreateRow(i);
                }
                foreach (var c in r.Cells)
                {
                    if (c != null)
                    {
                        // 空白类型并且值为空才认为其是为空的，其他任然认为不为空
                        if (c.CellType != CellType.Blank || !string.IsNullOrWhiteSpace(c.StringCellValue))
                        {
                            hide = false;
                            break;
                        }
                    }
                }
                if (hide)
                {
                    HideRow(r);
                }
            }
        }

        /// <summary>
        /// A null row is ignored; otherwise height zero and the zero-height flag hide it.
        /// </summary>
        private void HideRow(IRow row)
        {
            if (row != null)
            {
                row.Height = 0;
                row.ZeroHeight = true;;
            }
        }

        /// <summary>
        /// Builds the group key by joining each group field's value as text in column order; byte
        /// arrays are turned into an MD5 string so equal images give the same key.
        /// </summary>
        private object GetEntrySortValue(BillEntryValueInfo data, IOrderedEnumerable<FieldCellInfo> groupFields)
        {
            string vals = "";
            foreach (var f in groupFields)
            {
                object v = LoadFieldValue(f, data).Value;
                if (v != null && v is byte[])
                {
                    vals += (v as byte[]).ToMD5String();
                }
                else
                {
                    vals += v.Object2String();
                }
            }
            return vals;
        }

        /// <summary>
        /// 判断单据体行是否位于分组区域内
        /// </summary>
        /// <param name="firstRowIndex"></param>
        /// <param name="beginRow"></param>
        /// <param name="endRow"></param>
        /// <returns></returns>
        private bool EntryNeedGroup(int firstRowIndex, ref int beginRow, ref int endRow)
        {
            // Looks for the nearest begin marker above the row and the nearest end marker below
            // it. Example: begins at rows 2 and 8, ends at 6 and 12; row 9 gives 8 to 12, row 1
            // has no begin above and gives false.
            if (_groupParameters.ContainsKey("GROUP_BEGIN") &&
                _groupParameters.ContainsKey("GROUP_END"))
            {
                var groupBegin = (_groupParameters["GROUP_BEGIN"].OrderByDescending(p => p.RowIndex))
                    .FirstOrDefault(p => p.RowIndex < firstRowIndex);
                var groupEnd = (_groupParameters["GROUP_END"].OrderBy(p => p.RowIndex))
                    .FirstOrDefault(p => p.RowIndex > firstRowIndex);

                if (groupBegin != null && groupEnd != null)
                {
                    beginRow = groupBegin.RowIndex;
                    endRow = groupEnd.RowIndex;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null row, such as a padding row on the last page, gives a null value.
        /// </summary>
        private CellValueInfo LoadFieldValue(FieldCellInfo field, BillEntryValueInfo billData)
        {
            return billData == null ? null : billData.GetCellValueInfo(field);
        }

        /// <summary>
        /// key:entityNumber
        /// value:fieldCellInfos
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="allFields"></param>
        /// <returns></returns>
        private Dictionary<string, List<FieldCellInfo>> GetFieldsCellInfos(ISheet sheet, out List<FieldCellInfo> allFields)
        {
            // Collects every cell holding ${...} placeholders on the sheet.
            var cellInfos = CellInfo.GetCellInfos(sheet, "${", "}");
            var dctFields = CreateFieldCellInfos(cellInfos, out allFields);
            // Header, footer and text box fields go only into the load list, not into the
            // per-entity map that drives cell formatting; their own formatters replace those
            // placeholders.
            LoadHeaderFooterFields(sheet, allFields);
            LoadTextBoxFields(sheet, allFields);
            return dctFields;
        }

        /// <summary>
        /// 目前当作是录入模板阶段的一个数据校验判定，模板规定的entyKey必须与数据模型的内容保持一致
        /// </summary>
        /// <param name="cellInfos"></param>
        /// <param name="allFields"></param>
        /// <returns></returns>
        private Dictionary<string, List<FieldCellInfo>> CreateFieldCellInfos(List<CellInfo> cellInfos, out List<FieldCellInfo> allFields)
        {
            // Clears the marker lists first so markers from a previously formatted sheet do not
            // carry over.
            InitParams();
            var fields = FieldCellInfo.CreateNewInfos(cellInfos);
            allFields = fields;
            var dctFields = new Dictionary<string, List<FieldCellInfo>>(StringComparer.OrdinalIgnoreCase);

            // Fields with an entity key are grouped by it; the others are sorted into marker
            // settings, each field landing in at most one place.
            foreach (var f in fields)
            {
                if (!string.IsNullOrWhiteSpace(f.EntityKey))
                {
                    if (dctFields.ContainsKey(f.EntityKey))
                    {
                        dctFields[f.EntityKey].Add(f);
                    }
                    else
                    {
                        dctFields[f.EntityKey] = new List<FieldCellInfo>() { f };
                    }
                }
                else if (f.IsGroupBegin || f.IsGroupEnd)
                {
                    if (_groupParameters.ContainsKey(f.Key))
                    {
                        _groupParameters[f.Key].Add(f);
                    }
                    else
                    {
                        _groupParameters[f.Key] = new List<CellInfo>() { f };
                    }
                }
                else if (f.IsCopyBegin)
                {
                    _copyBeginIndex = f.RowIndex;
                }
                else if (f.IsCopyEnd)
                {
                    _copyEndIndex = f.RowIndex;
                }
                else if (f.IsPageCount)
                {
                    _pageCountFields.Add(f);
                }
                else if (f.IsPageNumber)
                {
                    _pageNumberFields.Add(f);
                }
                else if (f.IsPaging)
                {
                    _pagingField = f;
                }
                else if (f.IsCurrentTime)
                {
                    _currentTimeFields.Add(f);
                }
                else if (f.IsCurrentUser)
                {
                    _currentUserFields.Add(f);
                }
                else if (f.IsCurrentOrg)
                {
                    _currentOrgFields.Add(f);
                }
            }

            //只保留表单中存在的实体
            var dctFilterFields = new Dictionary<string, List<FieldCellInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in dctFields)
            {
                // Entities unknown to the form are dropped from the map and produce no formatter.
                if (_formEntityType.ContainsKey(kv.Key))
                {
                    dctFilterFields[kv.Key] = kv.Value;
                    // 在查询规则中使用到内码进行查询，在此处需要创建内码的字段
                    allFields.Add(FieldCellInfo.CreateInnerIdInfo(kv.Key));
                }
            }
            // Sheet-name placeholders are added so their values are loaded as well.
            AnalyseSheetNameFormat(allFields);
            // Only real fields are sent to the provider; markers are left out.
            allFields = allFields.FindAll(f => f.IsRealField);
            return dctFilterFields;
        }

        /// <summary>
        /// 解析动态命名的规则中的关联字段
        /// </summary>
        /// <param name="fields"></param>
        private void AnalyseSheetNameFormat(List<FieldCellInfo> fields)
        {
            // Example: with format "${a}_${b}" and a already on the sheet, only b is added.
            var cellInfos = CellInfo.FillCellInfos(_sheetNameFormat, "${", "}");
            var newFields = FieldCellInfo.CreateNewInfos(cellInfos);

            fields.AddRange(newFields.Where(e => fields.FindIndex(f => f.FullKey == e.FullKey) == -1));
        }

        private void LoadNotePrintPara(Dictionary<string, object> printPara)
        {
            // clear resource
            _paging = false;
            _rowPerPage = 5;
            _fillEmptyDataForPaging = true;
            _seriesPrintIntervalType = 0;
            _seriesPrintIntervalRowNum = 5;
            _pagingDivider = PagingDivider.EmptyRow;
            _pagingDividerRowCount = 0;
            _splitByDataSize = 0;
            _isMoveReportAllPage = false;

            // With no parameters the defaults above stay in effect.
            if (printPara == null)
                return;

            object val = null;

            // 1：续打模式，连续打印多张单据
            if (printPara.TryGetValue("continuePrintSelected", out val) && val != null && val.ToString() != "")
            {
                // Any non-empty value is converted with Convert.ToInt32; 1 selects continuous
                // printing.
                _seriesPrintIntervalType = Convert.ToInt32(val);
            }

            // 3：连续打印时输入的空行数
            if (printPara.TryGetValue("intervalRow", out val) && val != null)
            {
                _seriesPrintIntervalRowNum = Convert.ToInt32(val);
            }

            // 4 单次查询数据数据变化自动拆分
            if (printPara.TryGetValue("splitByDataSize", out val) && val != null && val.ToString() != "")
            {
                _splitByDataSize = Convert.ToInt32(val);
            }

            //8、工作流动态命名规则
            if (printPara.TryGetValue("dynamicSheetNameFormat", out val) && val != null && val.ToString() != "")
            {
                _sheetNameFormat = Convert.ToString(val);
            }

            if (printPara.TryGetValue("IsExcelMoveReportAllPage", out val) && !val.IsNullOrEmptyOrWhiteSpace())
            {
                _isMoveReportAllPage = Kingdee.BOS.Util.ObjectUtils.Object2Bool(val);
            }

            if (printPara.TryGetValue("MoveReportEachCount", out val) && !val.IsNullOrEmptyOrWhiteSpace())
            {
                _moveReportEachCount = Kingdee.BOS.Util.ObjectUtils.Object2Int(val);
                // Example: "0" or "-3" becomes 50, while "20" stays 20.
                _moveReportEachCount = _moveReportEachCount > 0 ? _moveReportEachCount : 50;
            }
        }

        /// <summary>
        /// Returns a localized message naming the template, the first ${...} key in the error and
        /// the EntryFilters sheet; otherwise an empty string, which callers take as a sign to
        /// rethrow the original exception.
        /// </summary>
        private string GetSpecialErrorMessage(string error, string templateName)
        {
            if (error.IndexOf("${") > -1 && error.IndexOf("}") > -1)
            {
                var keys = CellInfo.GetKeys(error, "${", "}");
                if (keys.Count > 0)
                {
                    return string.Format(ResManager.LoadKDString("模板 {0} 的单据体过滤条件设置不正确。\r\n{1}\r\n\r\n请检查 {2} 页签中的单据体过滤条件是否符合规范。", "00222215030032519", SubSystemType.BOS), templateName, keys[0], "EntryFilters");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes the DataSource and Instructions sheets, reads and removes EntryFilters, and
        /// returns the Template sheet, which is null when missing.
        /// </summary>
        private void ProcessBeforWorkbookFormat(IWorkbook wb, out List<string> rawEntryFilters, out ISheet templateSheet)
        {
            wb.RemoveSheetByName("DataSource");
            wb.RemoveSheetByName("Instructions");

            rawEntryFilters = GetRawEntryFilters(wb);
            templateSheet = wb.GetSheet("Template");
            // 设置默认纸张类型，防止出现纸张太小，字体显示不全问题
            if (templateSheet != null && templateSheet.PrintSetup != null)
            {
                // Constants for the paper size
                // paperWidth	paperHeight
                // 9	 595	842	A4
                // 13	516	729.6	B5

                templateSheet.PrintSetup.PaperSize = 9;
            }
        }

        /// <summary>
        /// The order matters: LoadNotePrintPara resets _paging, the field scan sets _pagingField,
        /// and LoadPagingParam then reads it.
        /// </summary>
        private void ProcessBeforeSheetFormat(ISheet templateSheet, Dictionary<string, object> printPara, out List<FieldCellInfo> fieldInfos, out Dictionary<string, List<FieldCellInfo>> dctFields)
        {
            LoadNotePrintPara(printPara);
            dctFields = GetFieldsCellInfos(templateSheet, out fieldInfos);
            LoadPagingParam(templateSheet);
        }

        /// <summary>
        /// Fresh containers for the marker lists; _pagingField is cleared so LoadPagingParam only
        /// sees a marker found on the current sheet.
        /// </summary>
        private void InitParams()
        {
            _groupParameters = new Dictionary<string, List<CellInfo>>(StringComparer.OrdinalIgnoreCase);
            _pageCountFields = new List<FieldCellInfo>();
            _pageNumberFields = new List<FieldCellInfo>();
            _currentTimeFields = new List<FieldCellInfo>();
            _currentUserFields = new List<FieldCellInfo>();
            _currentOrgFields = new List<FieldCellInfo>();
            _pagingField = null;
        }

        /// <summary>
        /// The fields are serialized for the provider; the merge and export flags come from the
        /// instance's IsMerged and IsForExportAction properties.
        /// </summary>
        private LoadCellValueParameter GetLoadCellValueParameter(List<FieldCellInfo> fieldInfos, object[] pks, bool forMerged, bool forExport = false, List<string> rawEntryFilters = null, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var param = KDObjectConverter.SerializeObject(fieldInfos);
            var result = new LoadCellValueParameter()
            {
                FieldInfos = param,
                Pks = pks.ToArray(),
                ForMerged = IsMerged,
                ForExport = IsForExportAction,
                RawEntryFilters = rawEntryFilters,
                SelectedEntityIds = selectedEntityIds
            };
            return result;
        }

        private List<BillEntryValueInfo> GetMoveReportBillEntryData(string cacheKey, List<FieldCellInfo> fieldInfos, bool isMerge)
        {
            List<BillEntryValueInfo> res = new List<BillEntryValueInfo>();
            // The helper splits the fields into head fields and entry fields, and both parts are
            // parsed from the report tables.
            var dataHelper = new DataHandleHelper();
            Tuple<List<FieldCellInfo>, List<FieldCellInfo>> tupleShcemCellInfo = dataHelper.GetSchemeCellInfo(fieldInfos);
            if (_tupleMoveReportDatas != null)
            {
                // Tables kept from an earlier template are parsed again with this template's
                // fields, numbering bills from 0.
                res = ParseDataTable(tupleShcemCellInfo, _tupleMoveReportDatas, dataHelper, 0);
            }
            else
            {
                _tupleMoveReportDatas = new List<Tuple<DataTable, DataTable>>();
                int offset = 0;

                Dictionary<string, string> extendPara = new Dictionary<string, string> { { "CacheKey", cacheKey }, { "MoveReportEachCount", _moveReportEachCount.ToString() } };
                List<Tuple<DataTable, DataTable>> tupleDatas;
                while (true)
                {
                    // The offset counts requests, not rows: the first batch uses 0, the next 1,
                    // and so on.
                    tupleDatas = _dataProvider.GetMoveReportData(extendPara, offset);
                    if (tupleDatas.IsEmpty())
                    {
                        break;
                    }
                    // Tables are kept only when several templates are formatted, so later
                    // templates can reuse them.
                    if (_isMultlTemplates)
                    {
                        _tupleMoveReportDatas.AddRange(tupleDatas);
                    }
                    // Numbering continues from the bills already parsed, so titles stay unique
                    // across batches.
                    var listNewTupleDatas = ParseDataTable(tupleShcemCellInfo, tupleDatas, dataHelper, res.Count);
                    res.AddRange(listNewTupleDatas);
                    offset++;
                    // Example: with 50 per batch, batches of 50, 50 and 20 take three requests and
                    // the short one ends the loop, giving bills numbered 0 to 119.
                    if (_moveReportEachCount > 0 && tupleDatas.Count < _moveReportEachCount)
                    {
                        break;
                    }
                }
            }

            res = dataHelper.ParseResult(res, fieldInfos, isMerge);

            return res;
        }

        /// <summary>
        /// Each pair of tables becomes one bill: the first table gives the head values and the
        /// second the entry rows.
        /// </summary>
        private List<BillEntryValueInfo> ParseDataTable(Tuple<List<FieldCellInfo>, List<FieldCellInfo>> tupleShcemCellInfo, List<Tuple<DataTable, DataTable>> tupleDatas, DataHandleHelper dataHelper, int startIndex)
        {
            var res = new List<BillEntryValueInfo>();
            foreach (var tupleData in tupleDatas)
            {
                // The running index, as text, is both the bill's key and its number, and the
                // number later names its sheet when no name format is set.
                var titleNumber = startIndex.ToString();
                var billValueInfo = new DataHandler.BillEntryValueInfo(titleNumber);
                billValueInfo.Number = titleNumber;

                //获取表头数据
                var singleHeadRowDatas = dataHelper.ParsePageHeadTable(tupleShcemCellInfo.Item1, tupleData.Item1);
                billValueInfo.Head.AddRange(singleHeadRowDatas);

                //获取单据体数据
                var singleEntryDatas = dataHelper.ParsePageDataTable(tupleShcemCellInfo.Item2, tupleData.Item2);
                //单据体只取到固定层级
                billValueInfo.Entry[dataHelper.ExcelListEntityKey] = singleEntryDatas;

                // The entry rows are stored under the helper's ExcelListEntityKey, so only that
                // one entry level is filled.
                res.Add(billValueInfo);
                startIndex++;
            }

            return res;
        }
        #endregion
    }
}
