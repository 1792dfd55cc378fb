/*
 * Builds an Excel print template workbook with NPOI from a form's metadata and returns it as
 * bytes. ToBuffer() lays out a "Template" sheet from the form's head and entry field appearances,
 * while ToBuffer(noteTemplateId) builds that sheet from a note print template instead. Both then
 * append the EntryFilters, DataSource and Instructions sheets in that order and save the workbook.
 * Most cells hold print keywords in the form ${entityKey.fieldKey}, made by the GetKeyword
 * overloads. The data provider is chosen once in the constructor, and the attachment field list
 * and the base data image field lists are loaded lazily and cached on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using NPOI.SS.UserModel;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Core.NotePrint;

namespace Kingdee.BOS.ExcelPrint.Core.Export
{
    /// <summary>
    /// 单据模板
    /// </summary>
    public class ExportTemplate
    {
        /// <summary>
        /// Wraps the form metadata; every sheet builder reads form kind, entities, fields and
        /// layout through it.
        /// </summary>
        private MetadataHandler _metadataHandler;
        /// <summary>
        /// Set once in the constructor. It supplies note print metadata, workflow processes, the
        /// attachment form metadata and base data image fields.
        /// </summary>
        private AbstractDataProvider _dataProvider;
        /// <summary>
        /// Lazily filled by GetAttachmentFields. Null means not yet loaded; once loaded, the list
        /// is reused even when it is empty.
        /// </summary>
        private List<KeyValuePair<string, string>> _attachmentField;

        /// <summary>
        /// Passed to the note template handler and read for the user's locale when multi-language
        /// rows are added.
        /// </summary>
        public Context Context { get; set; }
        // 预置习惯系统的基础资料图片字段：ShowImage、PositionImage(机构系统目前没有使用)，这里直接判断字段Key

        private Dictionary<string, List<Dictionary<string, string>>> _baseDataImageFields = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only InvokeType.Client selects the client-side provider; the default Server value and
        /// any other value select the server-side provider.
        /// </summary>
        public ExportTemplate(Context ctx, FormMetadata metadata,InvokeType type = InvokeType.Server)
        {
            Context = ctx;
            _metadataHandler = new MetadataHandler(metadata);
            if(type == InvokeType.Client)
            {
                _dataProvider = new DataProviderOnClient(ctx, _metadataHandler.Metadata.Id);
            }else
            _dataProvider = new DataProviderOnServer(ctx, _metadataHandler.Metadata.Id);


        }

        /// <summary>
        /// Excel模板生成
        /// </summary>
        /// <returns></returns>
        public byte[] ToBuffer()
        {
            // Each call starts a new workbook, so repeated calls share no sheets. The template
            // sheet is created first, which makes it the first tab.
            var wb = new XSSFWorkbook();

            CreateTemplateSheet(wb);

            return AppendInfoSheet(wb);
        }

        /// <summary>
        /// The sheets are appended in this fixed order, which is also their tab order after
        /// Template. The workbook is then serialized to bytes.
        /// </summary>
        private byte[] AppendInfoSheet(XSSFWorkbook wb)
        {
            CreateEntryFiltersSheet(wb);
            CreateDataSourceSheet(wb);
            CreateInstructionSheet(wb);
            return wb.SaveToBuffer();
        }

        /// <summary>
        /// Same output as ToBuffer(), except the Template sheet is copied from the note print
        /// template with the given id instead of being built from field appearances.
        /// </summary>
        public byte[] ToBuffer(string noteTemplateId)
        {
            var wb = new XSSFWorkbook();
            CreateTemplateSheetFromNote(noteTemplateId,wb);
            return AppendInfoSheet(wb);
        }

        private void CreateTemplateSheetFromNote(string noteTemplateId, XSSFWorkbook wb)
        {

            // The note print metadata is loaded through the provider chosen in the constructor, so
            // it works for both client and server invocation.
            var np = _dataProvider.GetNotePrintMetadata(noteTemplateId);
            var noteTemplateHandler = new NoteTemplateHandler(Context,_metadataHandler.Metadata, np);

            var templateSheet = CteateTemplateSheet(wb);

            // Each returned row carries a flag in Item1, used as a style argument, and its cell
            // values in Item2. Row i and item j map directly to sheet row i and column j, with no
            // offset.
            var rows = noteTemplateHandler.GetExcelTemplateRows(null);

            // 创建表格行
            for (int i = 0; i < rows.Count; i++)
            {
                var dataRow = rows[i];
                for (int j = 0; j < dataRow.Item2.Count; j++)
                {
                    var cell = dataRow.Item2[j];

                    // Byte-array values cannot be written as text. The cell is created empty with
                    // the row's style, and the bytes are then handed to SetValue wrapped in a
                    // CellValueInfo.
                    if (cell is byte[])
                    {
                        var cellObject = CreateCell(templateSheet, i, j, CellStyle.GetBillTemplateStyle(wb, false, dataRow.Item1, false), "");
                        cellObject.SetValue(new CellValueInfo { DataFormat = false.ToString(), Value = cell, CellInfo = new CellInfo("", "", i, j, 0) });
                    }
                    else
                    {
                        // Every other value is converted to a string and written as a plain text
                        // cell.
                        CreateCell(templateSheet, i, j, CellStyle.GetBillTemplateStyle(wb, false, dataRow.Item1, false), ObjectUtils.Object2String(cell));
                    }
                }
            }
        }
        /// <summary>
        /// 单据体过滤规则提示
        /// </summary>
        /// <param name="wb"></param>
        private void CreateEntryFiltersSheet(XSSFWorkbook wb)
        {
            // Only base data and bill forms get an EntryFilters sheet; for any other form kind the
            // sheet is left out entirely.
            if (!_metadataHandler.IsBaseData && !_metadataHandler.IsBill)
            {
                return;
            }
            var filtersSheet = wb.CreateSheet("EntryFilters");
            filtersSheet.DefaultColumnWidth = 30;

            var style = CellStyle.GetDataSourceStyle(wb, false);
            // Instruction lines are joined with line breaks into one string for a single wrapped
            // cell. The empty strings give blank separator lines, and the literal strings are
            // sample filter and sort expressions.
            var instruction = Template.Instruction.MergeStringWithLineBreak(
                    "",
                    ResManager.LoadKDString("Excel 打印支持按条件过滤单据体数据，类似套打数据表格的“数据源过滤条件”属性，套打数据表格的“数据源过滤条件”也可以直接在 Excel 打印中使用。", "00222215030033005"),
                    ResManager.LoadKDString("Excel 打印过滤条件支持使用 Excel 打印关键字进行设置，也支持直接使用 SQL 语句。", "00222215030033006"),
                    ResManager.LoadKDString("例如打印采购订单时，要过滤明细信息单据体中物料编码包含“Excel”的，过滤条件可以定义为 ${FPOORDERENTRY.FMaterialId.FNumber} like '%Excel%'，也可以直接定义为 FMaterialId.FNumber like '%Excel%'。", "00222215030033007"),
                    ResManager.LoadKDString("特别说明：", "00222215030033008"),
                    ResManager.LoadKDString("1、过滤条件必须设置在 EntryFilters 页签的 B 列，且必须以“单据体标识 :”开头，否则程序将无法正确解析", "00222215030033009"),
                    ResManager.LoadKDString("2、请确保过滤条件是符合规则的，否则程序解析时将会报错", "00222215030033010"),
                    "",
                    ResManager.LoadKDString("Excel 打印支持设置单据体排序规则，设置方法和注意事项同过滤条件类似。", "00222215030037239"),
                    ResManager.LoadKDString("特别说明：", "00222215030033008"),
                    ResManager.LoadKDString("1、排序规则和过滤条件可以同时设置，但排序规则必须在过滤条件之后，并且排序规则前面必须有order by 关键字，与 SQL 语法类似", "00222215030037240"),
                    ResManager.LoadKDString("举例：打印采购订单时，要过滤明细信息单据体中物料编码包含“Excel”的，且按照交货日期降序排序", "00222215030037241"),
                    "${FPOORDERENTRY.FMaterialId.FNumber} like '%Excel%' order by ${FPOORDERENTRY.FDeliveryDate} desc",
                    ResManager.LoadKDString("2、排序规则可以单独设置，但是order by 关键字不能省略", "00222215030037242"),
                    ResManager.LoadKDString("举例：打印采购订单时，明细信息单据体数据按照交货日期降序排序", "00222215030037243"),
                    "order by ${FPOORDERENTRY.FDeliveryDate} desc",
                    ResManager.LoadKDString("3、升序关键字asc ，降序关键字desc ，多个字段按照不同的顺序进行排序，需要分别为每个字段设置asc 或desc 关键字，升序关键字asc 可以省略", "00222215030037244"),
                    ResManager.LoadKDString("举例：打印采购订单时，明细信息单据体数据按照交货日期降序排序，交货日期相同的，再按照采购数量升序排序", "00222215030037245"),
                    "order by ${FPOORDERENTRY.FDeliveryDate} desc,${FPOORDERENTRY.FQty}",
                    "",
                    ResManager.LoadKDString("请注意：基础资料字段如需按照名称或编码进行过滤或排序，需要使用带“FName”或“FNumber”的打印关键字，例如应该使用 ${FPOORDERENTRY.FMaterialId.FNumber} 而非 ${FPOORDERENTRY.FMaterialId}", "00222215030037708"),
                    "",
                    ResManager.LoadKDString("审批路线处理说明：", "00222215000037538"),
                    ResManager.LoadKDString("1、审批路线过滤必须以“ApproveLine: ”开头，否则程序将无法解析，其他的跟单据过滤相同", "00222215000037539"),
                    ResManager.LoadKDString("2、审批路线过滤后面可以加指令，用英文分号分割，多个指令用逗号分割", "00222215000037540"),
                    ResManager.LoadKDString("3、指令：Node-LastApproveRecord：节点最后一次审批记录", "00222215000037541"),
                    ResManager.LoadKDString("举例说明：", "00222215000037542"),
                    ResManager.LoadKDString("1、查询处理时间大于2024-9-27号审批路线", "00222215030057326"),
                    "ApproveLine: ${ApproveLine.ac_approve_FCompletedTime}> '2024-9-27'",
                    ResManager.LoadKDString("2、查询处理时间大于2024-9-27号，并且处理人名称为张三的审批路线", "00222215000037544"),
                    "ApproveLine: ${ApproveLine.ac_approve_FCompletedTime}> '2024-9-27' and ${ApproveLine.ac_approve_FReceiverName} = '张三'",
                    ResManager.LoadKDString("3、查询处理时间大于2024-9-27号，处理人名称为张三的审批路线，并且每个节点取最后一次审批记录", "00222215000037545"),
                    "ApproveLine: ${ApproveLine.ac_approve_FCompletedTime}> '2024-9-27' and ${ApproveLine.ac_approve_FReceiverName} = '张三' ; Node-LastApproveRecord",
                    "");

            // Row 0 holds a caption in column A and the full instruction text in column B.
            CreateCell(filtersSheet, 0, 0, style, ResManager.LoadKDString("说明", "00222215030032520"));

            var c = CreateCell(filtersSheet, 0, 1, CellStyle.GetInstructionStyle(wb), instruction);
            // Wrapping has to be on, or the multi-line instruction text would show as a single
            // line.
            c.CellStyle.WrapText = true;
            var startRow = 1;
            // Entity rows start at row 1, one row per qualifying entry entity, with its name in
            // column A and the key prefix users extend with a condition in column B.
            foreach (var entity in _metadataHandler.BusinessInfo.Entrys)
            {

                // 跳过大字段附属的反审核附条件扩展属性单据体
                if (entity is EntryEntity && entity.EntityType != EntityType.NotBillEntity)
                {
                    CreateCell(filtersSheet, startRow, 0, style, _metadataHandler.GetEntityName(entity.Key));
                    // Writes "key : " with a trailing space, e.g. "FPOORDERENTRY : ", giving the
                    // "entity key :" prefix the instruction text requires in column B.
                    CreateCell(filtersSheet, startRow, 1, style, $"{entity.Key} {":"} ");

                    startRow = startRow + 1;
                }

            }
            // NPOI widths are in 1/256 of a character, so 256 * 200 makes column B about 200
            // characters wide.
            filtersSheet.SetColumnWidth(1, 256 * 200);
            // 设置说明页签行高
            for (var i = 1; i <= filtersSheet.LastRowNum; i++)
            {
                var row = filtersSheet.GetRow(i);
                if (row != null)
                {
                    row.Height = 400;
                }
            }

        }
        /// <summary>
        /// Lays out title, head fields and entry fields with one blank row between each block.
        /// Trace: FillTitle leaves the index at 1, ++ gives 2, head rows start at 2, ++ adds a gap,
        /// then the entry rows start.
        /// </summary>
        private void CreateTemplateSheet(IWorkbook wb)
        {
            try
            {
                var sheet = CteateTemplateSheet(wb);

                var currRowIndex = 0;
                FillTitle(sheet, ref currRowIndex);
                currRowIndex++;
                FillDefaultHeadFields(sheet, ref currRowIndex);
                currRowIndex++;
                FillDefaultEntryFields(sheet, ref currRowIndex);
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// Creates the "Template" sheet and sets the first 50 columns to 15 characters wide (15 *
        /// 256 units). Both template builders use it.
        /// </summary>
        private ISheet CteateTemplateSheet(IWorkbook wb)
        {
            var sheet = wb.CreateSheet("Template");
            for (var i = 0; i < 50; i++)
            {
                sheet.SetColumnWidth(i, 15 * 256);
            }

            return sheet;
        }

        /// <summary>
        /// SQL reports have no entry appearances, so their output columns are used; other forms use
        /// the entry field appearances from the layout.
        /// </summary>
        private void FillDefaultEntryFields(ISheet sheet, ref int startRow)
        {
            if (_metadataHandler.IsSqlReport)
            {
                // SQL报表取输出列信息
                var fields = this._metadataHandler.GetSqlReportField(true);
                // Each output column becomes a (caption, keyword) pair, with the caption taken
                // from the field name.
                var ctlExtends = fields.Select<Field, Tuple<string, string>>(f => Tuple.Create<string, string>(f.Name.ToString(), this.GetKeyword(f))).ToList();
                FillEntryFields(sheet, ctlExtends, ref startRow);
            }
            else
            {
                var ctls = this._metadataHandler.GetEntryTemplateFieldsAppearance();
                FillEntryFields(sheet, ctls, ref startRow);
            }
        }

        private void FillEntryFields(ISheet sheet, List<ControlAppearance> ctls, ref int startRow)
        {
            // 按照TAB序号对单据体字段排序
            var ctlExtends = ctls.OrderBy(c => c.Tabindex).Select<ControlAppearance, Tuple<string, string>>(c => Tuple.Create<string, string>(c.Caption.ToString(), this.GetKeyword(c))).ToList();

            this.FillEntryFields(sheet, ctlExtends, ref startRow);
        }
        /// <summary>
        /// Writes a caption row at startRow and a keyword row at startRow + 1, one column per pair
        /// in list order. On return, startRow points at the keyword row, not past it.
        /// </summary>
        private void FillEntryFields(ISheet sheet, List<Tuple<string, string>> infos, ref int startRow)
        {
            string caption;
            string field;

            var currColIndex = 0;
            foreach (var ctl in infos)
            {
                caption = ctl.Item1;
                field = ctl.Item2;
                var cell = CreateCell(sheet, startRow, currColIndex, CellStyle.GetBillTemplateStyle(sheet.Workbook, true, true, false), caption);
                // The row exists because CreateCell just created it. The height is set once per
                // pair, but the value is always 300 twips, so the repeats do not change it.
                sheet.GetRow(startRow).Height = 300;
                var cell2 = CreateCell(sheet, startRow + 1, currColIndex, CellStyle.GetBillTemplateStyle(sheet.Workbook, false, true, false), field);
                sheet.GetRow(startRow + 1).Height = 300;
                currColIndex = currColIndex + 1;
            }
            startRow = startRow + 1;
        }

        /// <summary>
        /// Mirrors FillDefaultEntryFields, but for head fields.
        /// </summary>
        private void FillDefaultHeadFields(ISheet sheet, ref int startRow)
        {
            if (_metadataHandler.IsSqlReport)
            {
                // SQL报表取输出列信息
                var fields = this._metadataHandler.GetSqlReportField(false);
                // GroupBy(t => 1) puts every output column under the single key 1, so all of them
                // land on one sheet row. An empty column list gives an empty dictionary, and
                // FillHeadFields then writes nothing.
                Dictionary<int, List<HeadFieldInfo>> dicInfos = fields.GroupBy(t=>1).ToDictionary(t => t.Key, t => t.Select(item=>CreateHeadFieldInfo("FBillHead",item)).ToList());

                FillHeadFields(sheet, dicInfos, ref startRow);
            }
            else
            {
                var ctls = this._metadataHandler.GetHeadTemplateFieldsAppearance();
                FillHeadFields(sheet, ctls, ref startRow);
            }
        }

        private HeadFieldInfo CreateHeadFieldInfo(string entityKey, Field field)
        {
            // The HeadFieldInfo takes its entity key from the field itself. Top and Left are 0,
            // because SQL report columns have no layout position.
            return new HeadFieldInfo(field.EntityKey, field.Key, field.Name.ToString(),0, 0);
        }

        private void FillHeadFields(ISheet sheet, List<ControlAppearance> ctls, ref int startRow)
        {
            // Top and Left are converted through ToString and Convert.ToInt32, so a non-integer
            // position would throw a FormatException here.
            var data = ctls.Select<ControlAppearance, HeadFieldInfo>(c => new HeadFieldInfo(c.EntityKey, c.Key, c.Caption.ToString(), Convert.ToInt32(c.Top.ToString()), Convert.ToInt32(c.Left.ToString())));
            // Sorting by Top and then Left means each row bucket built below lists its fields from
            // left to right.
            data = data.OrderBy(i => i.Top).ThenBy(i => i.Left);

            var enumer = data.GetEnumerator();

            Dictionary<int, List<HeadFieldInfo>> rowData = new Dictionary<int, List<HeadFieldInfo>>();
            // 按行处理
            var rowHeight = 21; // 指定行高
            var currTop = 0;
            var currRowIndex = 0;
            while (enumer.MoveNext())
            {
                var head = enumer.Current;
                currTop = head.Top;

                // Integer division puts fields into bands 21 units tall, e.g. Top 0..20 goes to
                // bucket 0 and Top 42 to bucket 2. Fields with Top 10 and Top 15 share a sheet
                // row.
                currRowIndex = currTop / rowHeight;
                if (rowData.ContainsKey(currRowIndex))
                {
                    rowData[currRowIndex].Add(head);
                }
                else
                {
                    rowData[currRowIndex] = new List<HeadFieldInfo>() { head };
                }
            }



            // Only buckets that were filled are passed on, so an empty band such as bucket 1 above
            // leaves no blank sheet row.
            FillHeadFields(sheet, rowData, ref startRow);
        }

        /// <summary>
        /// Writes one sheet row per bucket, in ascending key order. Each field takes two adjacent
        /// columns, caption then keyword, so the second field on a row uses columns C and D. On
        /// return, startRow is one past the last row written; with no buckets it is unchanged.
        /// </summary>
        private void FillHeadFields(ISheet sheet, Dictionary<int, List<HeadFieldInfo>> rowData, ref int startRow)
        {
            if (rowData.Count == 0)
            {
                return;
            }
            var startColIndex = 0;
            var enumer = rowData.OrderBy(kv => kv.Key).GetEnumerator();
            while (enumer.MoveNext())
            {
                var kv = enumer.Current;

                // The column resets for each bucket, so every head row starts at column A.
                startColIndex = 0;
                foreach (var headInfo in kv.Value)
                {

                    CreateCell(sheet, startRow, startColIndex, CellStyle.GetBillTemplateStyle(sheet.Workbook, true, false, false), headInfo.Caption);
                    startColIndex = startColIndex + 1;
                    CreateCell(sheet, startRow, startColIndex, CellStyle.GetBillTemplateStyle(sheet.Workbook, false, false, false), GetKeyword(headInfo));
                    startColIndex = startColIndex + 1;
                }
                // Each bucket built by the callers holds at least one field, so the row already
                // exists when its height is set.
                sheet.GetRow(startRow).Height = 300;
                startRow = startRow + 1;
            }

        }

        /// <summary>
        /// Forwards to GetKeyword(entityKey, fieldKey), e.g. ("FBillHead", "FDate") gives
        /// "${FBillHead.FDate}".
        /// </summary>
        private string GetKeyword(HeadFieldInfo c)
        {
            return GetKeyword(c.EntityKey, c.FieldKey);
        }

        /// <summary>
        /// 添加单据标题行
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="startRow"></param>
        private void FillTitle(ISheet sheet, ref int startRow)
        {
            // The title is the form's display name.
            var title = _metadataHandler.Metadata.Name.ToString();

            var titleCell = CreateCell(sheet, startRow, 0, CellStyle.GetBillTemplateStyle(sheet.Workbook, false, false, true), title);
            titleCell.Row.Height = 500;
            // The merged region is fixed to row 0, columns A to E. It lines up with the title only
            // because the title is written at startRow 0.
            sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 4));
            // Leaves startRow at the row after the title, so the caller's ++ produces the blank
            // separator row.
            startRow = titleCell.RowIndex + 1;
        }
        /// <summary>
        /// 创建数据源提示表
        /// </summary>
        /// <param name="wb"></param>
        private void CreateDataSourceSheet(IWorkbook wb)
        {
            // Fields grouped by entity key. Each group becomes one section of the DataSource
            // sheet, in the order the groups are returned.
            var fields = _metadataHandler.GetAllExportFields();

            var infoSheet = wb.CreateSheet("DataSource");
            infoSheet.DefaultColumnWidth = 30;

            // Row 0 is the frozen, merged title. Everything else starts lower down.
            CreateDataSourceSheetTitle(infoSheet, _metadataHandler.Metadata.Name.ToString());

            var titleStyle = CellStyle.GetDataSourceStyle(wb, true);
            var normalStyle = CellStyle.GetDataSourceStyle(wb, false);



            // Starting at 1 and incrementing once leaves row 1 blank, so the form name and id go
            // on row 2.
            var rowIndex = 1;
            rowIndex++;
            CreateCell(infoSheet, rowIndex, 0, titleStyle, _metadataHandler.Metadata.Name.ToString());
            CreateCell(infoSheet, rowIndex, 1, titleStyle, _metadataHandler.Metadata.Id);
            rowIndex++;

            // Every writer below takes rowIndex by ref and leaves it at the next free row. Each
            // section begins with its own ++, which leaves a blank row before it.
            CreateSystemVariables(infoSheet, ref rowIndex, titleStyle, normalStyle);
            CreateCommonVariables(infoSheet, ref rowIndex, titleStyle, normalStyle);

            foreach (var entityFields in fields)
            {
                rowIndex++;
                CreateCell(infoSheet, rowIndex, 0, titleStyle, _metadataHandler.GetEntityName(entityFields.Key));
                CreateCell(infoSheet, rowIndex, 1, titleStyle, entityFields.Key);
                // Entities with a sequence field get a "序号" row right after their header, before
                // the field rows.
                var seqFieldKey = _metadataHandler.GetSeqFieldKey(entityFields.Key);
                if (!string.IsNullOrWhiteSpace(seqFieldKey))
                {
                    rowIndex++;
                    CreateCell(infoSheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("序号", "002022030003004"));
                    CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword(entityFields.Key, seqFieldKey));

                }

                // Moves past the header block, so the first field row sits directly below it.
                rowIndex++;

                // Paged move reports also expose page count and page number keywords on the head
                // entity, ahead of the regular head fields.
                if (_metadataHandler.IsMoveReport && entityFields.Key.EqualsIgnoreCase("FBillHead"))
                {
                    CreateCell(infoSheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("分页账表之总页数", "00222215000020191"));
                    CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword("FBillHead", "FEPPageCount"));
                    rowIndex++;
                    CreateCell(infoSheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("分页账表之页码", "00222215000020192"));
                    CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword("FBillHead", "FEPPageNumber"));
                    rowIndex++;
                }

                foreach (var field in entityFields.Value)
                {

                    // Large text fields get a "_标题" caption here, and a second "_内容" row further
                    // down with the ".Tag" keyword.
                    if (field is LargeTextField)
                    {      
                        CreateCell(infoSheet, rowIndex, 0, normalStyle, $"{field.Name.ToString()}_{ResManager.LoadKDString("标题", "00222215030032522")}");
                    }
                    else
                    {
                        CreateCell(infoSheet, rowIndex, 0, normalStyle, field.Name.ToString());
                    }
                    // Column B always holds the field's own ${entityKey.fieldKey} keyword; the
                    // rows below only add related keywords after it.
                    CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword(field));
                    rowIndex++;


                    // The related rows (languages, name and number, images, large text content,
                    // flex parts, source bill type name) are added only for forms that are neither
                    // system reports nor SQL reports.
                    if (!_metadataHandler.IsSystemReport && !_metadataHandler.IsSqlReport) // 系统报表和SQL报表不追加关联字段
                    {
                        if (field is MultiLangTextField)
                        {
                            AppendMultiLangTextFieldInfos(infoSheet, ref rowIndex, normalStyle, field);
                        }
                        else if (field is BaseDataField)
                        {
                            // Lot fields and base data text fields are base data fields too, but
                            // they are excluded, so they get only their own keyword row.
                            if (!(field is LotField) && !(field is BaseDataTextField)) // 批号作为基础资料，不追加关联字段，基础资料文本字段类型暂不支持
                            {
                                AppendBaseDataFieldInfos(infoSheet, ref rowIndex, normalStyle, field as BaseDataField);
                                AppendBaseDataImageFieldInfos(infoSheet, ref rowIndex, normalStyle, field as BaseDataField);
                            }
                        }
                        else if (field is LargeTextField)
                        {
                         
                            CreateCell(infoSheet, rowIndex, 0, normalStyle, $"{field.Name.ToString()}_{ResManager.LoadKDString("内容", "00222215030032523")}");
                            // The content keyword is ${entityKey.fieldKey.Tag}.
                            CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword(field.EntityKey, GetFieldKey(field.Key, "Tag")));
                            rowIndex++;
                        }
                        else if (field is RelatedFlexGroupField)
                        {
                            AppendRelatedFlexGroupField(infoSheet, ref rowIndex, normalStyle, field as RelatedFlexGroupField);
                        }
                        else if (field is SourceBillTypeField)
                        {
                            CreateCell(infoSheet, rowIndex, 0, normalStyle, $"{field.Name.ToString()}_{ResManager.LoadKDString("名称", "00222215030032527")}");
                            // The source bill type also gets a name keyword,
                            // ${entityKey.fieldKey.FName}.
                            CreateCell(infoSheet, rowIndex, 1, normalStyle, GetKeyword(field.EntityKey, GetFieldKey(field.Key, "FName")));
                            rowIndex++;
                        }
                    }
                }

                // Attachment keywords follow each entity's fields. The method decides for itself
                // whether this entity qualifies.
                CreateEntityAttachmentInfos(entityFields.Key, infoSheet, ref rowIndex, titleStyle, normalStyle);

            }

            // Watermark, approval line, feedback and workflow node sections exist only for base
            // data and bill forms, and are written after all entity sections.
            if (_metadataHandler.IsBaseData || _metadataHandler.IsBill)
            {
                CreateWaterMark(infoSheet, ref rowIndex, titleStyle, normalStyle);
                CreateApproveLine(infoSheet, ref rowIndex, titleStyle, normalStyle);
                CreateWorkflowDiscuss(infoSheet, ref rowIndex, titleStyle, normalStyle);
                CreateWorkflowNode(infoSheet, ref rowIndex, titleStyle, normalStyle);
            }

            // 设置变量页签行高
            for (var i = 1; i <= infoSheet.LastRowNum; i++)
            {
                var row = infoSheet.GetRow(i);
                if (row != null)
                {
                    row.Height = 400;
                }
            }
            // Column B is widened to 60 characters so the keywords fit.
            infoSheet.SetColumnWidth(1, 256 * 60);

        }

        /// <summary>
        /// Lists workflow node keywords for this form, its base object and every form on its
        /// inheritance path. Each process is its own section, with one row per node and node field,
        /// sorted by label.
        /// </summary>
        private void CreateWorkflowNode(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            // A set, so an id that shows up both as the base object and in the inherit path is
            // queried only once.
            var nppList = new HashSet<string>();
            
            var form = _metadataHandler.Metadata;
            nppList.Add(form.Id);
            if (!StringUtils.IsEmpty(form.BaseObjectId)) 
            {
                nppList.Add(form.BaseObjectId);
            }
            if (!StringUtils.IsEmpty(form.InheritPath))
            {
                // The inherit path is comma-separated. Empty parts, e.g. from a trailing comma,
                // are skipped.
                foreach (var id in form.InheritPath.Split(','))
                {
                    if (!StringUtils.IsEmpty(id))
                    {
                        nppList.Add(id);
                    }
                }
            }

            var processes = _dataProvider.GetNotePrintProcessListByIdList(nppList.ToList());

            var nodeFields = FlagConst.GetWorkflowNodeFields();
            foreach (var item in processes)
            {
                // Status is compared as text, so only processes whose status is the string "1" are
                // skipped.
                if (item.Status == 1.ToString())
                {
                    continue;
                }
                
                var parentKey = GetFieldKey("WorkflowNode", item.Id);

                // Keywords use the single-argument GetKeyword, so they have no entity prefix. For
                // process id P, node id N and field key K this gives "${WorkflowNode.P.ac_N_K}"
                // with the label "nodeName_fieldLabel".
                List<KeyValuePair<string, string>> fields = item.Activities.SelectMany(node => nodeFields.Select(field => new KeyValuePair<string, string>(GetKeyword(GetFieldKey(parentKey, $"ac_{node.Id}_{field.Key}")), $"{node.Name}_{field.Value}"))).OrderBy(kv => kv.Value).ToList();

                CreateFieldList(sheet, item.Name.ToString(), fields, ref rowIndex, titleStype, normalStyle,
                    ResManager.LoadKDString("若流程有更新，请重新新建模板以获取最新的打印关键字", "00222215000020193"));
            }
        }

        /// <summary>
        /// Adds an attachment section for one entity, using the shared field list from
        /// GetAttachmentFields. Entity keys are prefixed with the attachment key FlagConst derives
        /// for the entity.
        /// </summary>
        private void CreateEntityAttachmentInfos(string key, ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            // 只有基础资料和单据才需要附件信息
            if (!_metadataHandler.IsBaseData && !_metadataHandler.IsBill)
            {
                return;
            }

            var entity = _metadataHandler.BusinessInfo.GetEntity(key);

            // 子单据体不需要附件信息
            if (entity is SubHeadEntity || entity is SubEntryEntity)
            {
                return;
            }
            // 处理从基类继承过的动态实体属性
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entity.TableName) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(entity.EntryPkFieldName))
            {
                return;
            }

            var baseKeys = GetAttachmentFields();

            // When the attachment form cannot be loaded, the cached list is empty and no section
            // is written.
            if (baseKeys == null || baseKeys.Count <= 0)
            {
                return;
            }

            // The key is the keyword ${attachmentKey.fieldKey} and the value is its label. Sorting
            // by label fixes the row order.
            var attachmentFields = baseKeys.Select(kv => new KeyValuePair<string, string>(GetKeyword(GetFieldKey(FlagConst.GetAttachmentKey(entity.Key), kv.Key)), kv.Value)).OrderBy(kv => kv.Value).ToList();

            string typeName = string.Empty;
            // Head entities and all other entities get different resource captions as the section
            // prefix.
            if (entity is HeadEntity)
            {
                typeName = ResManager.LoadKDString("单据体", "00222215030033004");
            }
            else
            {
                typeName = ResManager.LoadKDString("子单据体", "00222215030033003");
            }
            var fieldName = $"{typeName}.{string.Format(ResManager.LoadKDString("{0}_附件信息", "002479000006231"), entity.Name.ToString())}";
            CreateFieldList(sheet, fieldName, attachmentFields, ref rowIndex, titleStype, normalStyle);
        }

        /// <summary>
        /// The first call loads the attachment form's fields and caches (key, label) pairs; later
        /// calls return the same list. If the metadata is null, an empty list is cached and never
        /// reloaded.
        /// </summary>
        private List<KeyValuePair<string, string>> GetAttachmentFields()
        {
            if (_attachmentField == null)
            {
                _attachmentField = new List<KeyValuePair<string, string>>();
                var attaObject = _dataProvider.GetFormMetadata("BOS_Attachment", null, true);
                if (attaObject != null)
                {
                    var fieldList = attaObject.BusinessInfo.GetFieldList();
                    foreach (var field in fieldList)
                    {
                        // 略过图片字段
                        if (field is PictureField)
                        {
                            continue;
                        }
                        _attachmentField.Add(new KeyValuePair<string, string>(field.Key, field.Name.ToString()));

                        // 基础资料类型的字段增加名称字段
                        var baseKeyField = field as BaseDataField;
                        // Only base data fields with a non-blank lookup form id get the extra name
                        // and number pairs.
                        if (baseKeyField != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(baseKeyField.LookUpObject.FormId))
                        {
                            // The name and number keys are dotted paths below the field key, built
                            // with GetFieldKey, so they share the field's key as prefix.
                            _attachmentField.Add(new KeyValuePair<string, string>(GetFieldKey(baseKeyField.Key, baseKeyField.NameProperty.Key), $"{baseKeyField.Name.ToString()}_{ResManager.LoadKDString("名称", "00222215030032527")}"));
                            _attachmentField.Add(new KeyValuePair<string, string>(GetFieldKey(baseKeyField.Key, baseKeyField.NumberProperty.Key), $"{baseKeyField.Name.ToString()}_{ResManager.LoadKDString("编码", "00222215030032527")}"));
                        }
                    }
                }

            }

            return _attachmentField;


        }

        /// <summary>
        /// Feedback content keywords come from a fixed FlagConst list. CreateFieldList skips the
        /// section if that list is empty.
        /// </summary>
        private void CreateWorkflowDiscuss(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            CreateFieldList(sheet, $"{ResManager.LoadKDString("单据体", "00222215030033004")}.{ResManager.LoadKDString("反馈内容", "002479000004640")}", FlagConst.GetDiscussDataSource(), ref rowIndex, titleStype, normalStyle);
        }

        /// <summary>
        /// Approval line keywords come from a fixed FlagConst list. The "ApproveLine:" filters
        /// described on the EntryFilters sheet refer to them.
        /// </summary>
        private void CreateApproveLine(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            CreateFieldList(sheet, $"{ResManager.LoadKDString("单据体", "00222215030033004")}.{ResManager.LoadKDString("审批路线", "002479030027701")}", FlagConst.GetApproveLineDataSource(), ref rowIndex, titleStype, normalStyle);
        }

        /// <summary>
        /// In each pair the Key is the keyword and the Value is the label. Labels go in column A
        /// and keywords in column B, under a header row with the entity name and an optional note.
        /// The leading ++ leaves a blank row, and a null or empty list writes nothing, not even the
        /// header.
        /// </summary>
        private void CreateFieldList(ISheet sheet, string entityName, List<KeyValuePair<string, string>> kvFields, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle, string desc = "")
        {
            if (kvFields == null || kvFields.Count == 0)
            {
                return;
            }
            rowIndex++;
            CreateCell(sheet, rowIndex, 0, titleStype, entityName);
            CreateCell(sheet, rowIndex, 1, titleStype, desc);
            rowIndex++;


            foreach (var kv in kvFields)
            {
                CreateCell(sheet, rowIndex, 0, normalStyle, kv.Value);
                CreateCell(sheet, rowIndex, 1, normalStyle, kv.Key);
                rowIndex++;
            }
        }

        private void CreateWaterMark(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            // Takes every watermark appearance in the layout as (key, caption) pairs sorted by
            // caption; a null caption is read through ObjectUtils.GetString.
            var dataSource = _metadataHandler.LayoutInfo.Appearances.Where(a => a is WaterMarkAppearance).Select(a => new KeyValuePair<string, string>(a.Key, ObjectUtils.GetString(a.Caption))).OrderBy(kv => kv.Value);

            // Count() runs the query once and the foreach runs it again. The section header is
            // written only when at least one watermark exists.
            if (dataSource.Count() > 0)
            {
                rowIndex++;

                CreateCell(sheet, rowIndex, 0, titleStype, ResManager.LoadKDString("印章", "00222215000020194"));
                CreateCell(sheet, rowIndex, 1, titleStype);
                rowIndex++;
                foreach (var kv in dataSource)
                {
                    CreateCell(sheet, rowIndex, 0, normalStyle, kv.Value);
                    // Watermark keywords use the fixed prefix WaterMark, e.g. ${WaterMark.key}.
                    CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("WaterMark", kv.Key));
                    rowIndex++;
                }
            }

        }

        /// <summary>
        /// Writes the system variable section: a blank row, a header row, then ${CurrentUser} and
        /// ${CurrentOrg}.
        /// </summary>
        private void CreateSystemVariables(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            rowIndex++;

            CreateCell(sheet, rowIndex, 0, titleStype, ResManager.LoadKDString("系统变量", "00222215030036644"));
            CreateCell(sheet, rowIndex, 1, titleStype);
            rowIndex++;

            CreateCell(sheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("当前登录用户", "00222215030036645"));
            CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("CurrentUser"));
            rowIndex++;

            CreateCell(sheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("当前组织", "00222215030036646"));
            CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("CurrentOrg"));
            rowIndex++;
        }
        /// <summary>
        /// Writes the common variable section: ${PageCount}, ${PageNumber} and ${CurrentTime}, laid
        /// out the same way as the system variables.
        /// </summary>
        private void CreateCommonVariables(ISheet sheet, ref int rowIndex, ICellStyle titleStype, ICellStyle normalStyle)
        {
            rowIndex++;

            CreateCell(sheet, rowIndex, 0, titleStype, ResManager.LoadKDString("常用变量", "00222215030032524"));
            CreateCell(sheet, rowIndex, 1, titleStype);
            rowIndex++;

            CreateCell(sheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("分页之总页数", "00222215030032525"));
            CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("PageCount"));
            rowIndex++;
            CreateCell(sheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("分页之页码", "00222215030032526"));
            CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("PageNumber"));
            rowIndex++;
            CreateCell(sheet, rowIndex, 0, normalStyle, ResManager.LoadKDString("当前时间", "00222215030036643"));
            CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword("CurrentTime"));
            rowIndex++;
        }

        /// <summary>
        /// Wraps a bare key, e.g. "PageCount" becomes "${PageCount}"; it adds no entity prefix.
        /// </summary>
        private string GetKeyword(string key)
        {
            return $"{"${"}{key}{"}"}";
        }

        /// <summary>
        /// Lists one row for every field of every entry in the related flex business info. Labels
        /// join the group name and the field name with the flex type's separator, and keywords are
        /// ${entityKey.groupKey.fieldKey}.
        /// </summary>
        private void AppendRelatedFlexGroupField(ISheet sheet, ref int rowIndex, ICellStyle normalStyle, RelatedFlexGroupField relatedFlexGroupField)
        {
            // A missing field, missing business info or missing entry list adds no rows and leaves
            // rowIndex unchanged.
            if (relatedFlexGroupField == null || relatedFlexGroupField.RelateFlexBusinessInfo == null || relatedFlexGroupField.RelateFlexBusinessInfo.Entrys == null)
            {
                return;
            }

            var relateFields = from e in relatedFlexGroupField.RelateFlexBusinessInfo.Entrys from field in e.Fields select field;
            foreach (Field field in relateFields)
            {
                CreateCell(sheet, rowIndex, 0, normalStyle, $"{relatedFlexGroupField.Name.ToString()}{relatedFlexGroupField.BDFlexType.Separator}{field.Name.ToString()}");
                CreateCell(sheet, rowIndex, 1, normalStyle, GetKeyword(relatedFlexGroupField.EntityKey, GetFieldKey(relatedFlexGroupField.Key, field.Key)));
                rowIndex++;
            }
        }

        /// <summary>
        /// Joins two parts with a dot, e.g. ("FMaterialId", "FNumber") gives "FMaterialId.FNumber".
        /// Nested keyword paths are built this way.
        /// </summary>
        private string GetFieldKey(string str1, string str2)
        {
            return $"{str1}{"."}{str2}";
        }

        /// <summary>
        /// Adds one row per image field of the referenced base data form. It does nothing when the
        /// field has no lookup object.
        /// </summary>
        private void AppendBaseDataImageFieldInfos(ISheet sheet, ref int rowIndex, ICellStyle style, BaseDataField field)
        {
            if (field.LookUpObject == null)
            {
                return;
            }
            
            var imageInfos = GetBaseDataImageFieldInfos(field.LookUpObject.FormId);
            foreach (var info in imageInfos)
            {
                // Each info dictionary must contain "Name" and "Key" entries, or the indexer
                // throws KeyNotFoundException.
                CreateCell(sheet, rowIndex, 0, style, $"{field.Name.ToString()}_{info["Name"]}");
                CreateCell(sheet, rowIndex, 1, style, GetKeyword(field.EntityKey, GetFieldKey(field.Key, info["Key"])));
                rowIndex++;
            }
        }

        /// <summary>
        /// Caches the provider's answer per form id. The dictionary ignores case, so ids that
        /// differ only in case share one entry and one provider call.
        /// </summary>
        private List<Dictionary<string, string>> GetBaseDataImageFieldInfos(string formId)
        {
            if (!_baseDataImageFields.ContainsKey(formId))
            {
                _baseDataImageFields[formId] = _dataProvider.GetAllImageFieldInBaseData(formId);
            }

            List<Dictionary<string, string>> list;

            if (_baseDataImageFields.TryGetValue(formId,out list))
            {
                return list;
            }
            return new List<Dictionary<string, string>>();
        } 

        /// <summary>
        /// Adds name and number rows. Nothing is written unless the field, its name and both its
        /// name and number properties are present.
        /// </summary>
        private void AppendBaseDataFieldInfos(ISheet sheet, ref int rowIndex, ICellStyle style, BaseDataField field)
        {
            if (field == null || field.Name == null || field.NameProperty == null || field.NumberProperty == null)
            {
                return;
            }


            CreateCell(sheet, rowIndex, 0, style, $"{field.Name.ToString()}_{ResManager.LoadKDString("名称", "00222215030032527")}");
            CreateCell(sheet, rowIndex, 1, style, GetKeyword(field.EntityKey, GetFieldKey(field.Key, field.NameProperty.Key)));
            rowIndex++;
            CreateCell(sheet, rowIndex, 0, style, $"{field.Name.ToString()}_{ResManager.LoadKDString("编码", "00222215030032528")}");
            CreateCell(sheet, rowIndex, 1, style, GetKeyword(field.EntityKey, GetFieldKey(field.Key, field.NumberProperty.Key)));
            rowIndex++;

        }


        /// <summary>
        /// The title is merged across columns A and B of row 0. The freeze pane keeps row 0 visible
        /// while the field rows scroll.
        /// </summary>
        private void CreateDataSourceSheetTitle(ISheet sheet, string title)
        {
            var titleCell = CreateCell(sheet, 0, 0, CellStyle.GetBillTemplateStyle(sheet.Workbook, false, false, true), title);
            titleCell.Row.Height = 500;
            sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 1));

            sheet.CreateFreezePane(0, 1, 0, 1);
        }

        /// <summary>
        /// Always adds CN, HK and US rows. A fourth row for the user's LCID is added only when
        /// FlagConst cannot map that LCID to a Locale, so the same language is never listed twice.
        /// </summary>
        private void AppendMultiLangTextFieldInfos(ISheet sheet, ref int rowIndex, ICellStyle style, Field field)
        {

            AppendMultiLangTextFieldInfo(sheet, ref rowIndex, style, field, Locale.CN);
            AppendMultiLangTextFieldInfo(sheet, ref rowIndex, style, field, Locale.HK);
            AppendMultiLangTextFieldInfo(sheet, ref rowIndex, style, field, Locale.US);

            Locale lc;
            if (!FlagConst.TryGetLocale(Context.UserLocale.LCID, out lc))
            {
                AppendMultiLangTextFieldInfo(sheet, ref rowIndex, style, field, Context.UserLocale.LCID);
            }
        }


        private void AppendMultiLangTextFieldInfo(ISheet sheet, ref int rowIndex, ICellStyle style, Field field, Locale lc)
        {

            // The caption is the field name in that locale, read by the enum's integer value. The
            // keyword suffix is the enum member name.
            CreateCell(sheet, rowIndex, 0, style, field.Name[Convert.ToInt32(lc)]);
            CreateCell(sheet, rowIndex, 1, style, GetKeyword(field.EntityKey, GetFieldKey(field.Key, lc.ToString())));
            rowIndex++;
        }


        /// <summary>
        /// Used for user locales that have no Locale member. Both the caption lookup and the
        /// keyword suffix use the raw decimal LCID.
        /// </summary>
        private void AppendMultiLangTextFieldInfo(ISheet sheet, ref int rowIndex, ICellStyle style, Field field, int lc)
        {
            CreateCell(sheet, rowIndex, 0, style, field.Name[lc]);
            CreateCell(sheet, rowIndex, 1, style, GetKeyword(field.EntityKey, GetFieldKey(field.Key, lc.ToString())));
            rowIndex++;
        }

        private string GetKeyword(Field field)
        {
            return GetKeyword(field.EntityKey, field.Key);
        }


        private string GetKeyword(ControlAppearance ctl)
        {
            return GetKeyword(ctl.EntityKey, ctl.Key);
        }

        /// <summary>
        /// Public form of the keyword builder, e.g. ("FBillHead", "FDate") gives
        /// "${FBillHead.FDate}"; all two-part overloads end up here.
        /// </summary>
        public string GetKeyword(string entityKey, string fieldKey)
        {
            return $"{"${"}{entityKey}{"."}{fieldKey}{"}"}";
        }

        /// <summary>
        /// Reuses an existing row and cell when there is one, so a second call on the same position
        /// overwrites its style and value. The value defaults to an empty string, leaving a styled
        /// blank cell.
        /// </summary>
        private ICell CreateCell(ISheet sheet, int rowIndex, int colIndex, ICellStyle celltyle, string stringValue = "")
        {
            var row = sheet.GetOrCreateRow(rowIndex);
            var cell = row.GetOrCreateCell(colIndex);
            cell.CellStyle = celltyle;
            cell.SetCellValue(stringValue);
            return cell;
        }

        /// <summary>
        /// Writes each instruction string to its own row in column A as rich text. Chosen lines are
        /// made bold, picked by their index after splitting the text on CRLF.
        /// </summary>
        private void CreateInstructionSheet(IWorkbook wb)
        {
            var instructions = Template.Instruction.GetInstruction();

            // 创建说明Sheet
            var instructionsSheet = wb.CreateSheet("Instructions");
            // 单元格样式
            var cellStyle = CellStyle.GetInstructionStyle(wb);
            // A second style is fetched only for its font, which is made bold and passed as the
            // bold font for the ranges below.
            var fontStyle = CellStyle.GetInstructionStyle(wb);
            var font = fontStyle.GetFont(wb);
            font.IsBold = true;

            for (var i = 0; i < instructions.Count; i++)
            {
                var cell = CreateCell(instructionsSheet, i, 0, cellStyle);

                var instructStr = new XSSFRichTextString(instructions[i]);
                // The whole string first gets the normal font; the bold ranges applied below then
                // override only their own lines.
                instructStr.ApplyFont(cellStyle.GetFont(wb));

                // Line indexes count from the CRLF split, so the offsets below assume CRLF breaks.
                // Text using bare LF would be treated as a single line.
                string[] texts = instructStr.String.Split(new string[] { "\r\n" }, System.StringSplitOptions.None);
                switch (i)
                {
                    case 0:
                        RichTextStringApplyFont(instructStr, texts, 1, font);
                        RichTextStringApplyFont(instructStr, texts, 2, font);
                        break;
                    case 1:
                        RichTextStringApplyFont(instructStr, texts, 1, font);
                        RichTextStringApplyFont(instructStr, texts, 5, font);
                        RichTextStringApplyFont(instructStr, texts, 8, font);
                        RichTextStringApplyFont(instructStr, texts, 10, font);
                        RichTextStringApplyFont(instructStr, texts, 12, font);
                        break;
                    default:
                        if (texts.Length > 1)
                        {
                            RichTextStringApplyFont(instructStr, texts, 1, font);
                        }
                        break;
                }


                cell.SetCellValue(instructStr);

                // 51200 / 256 makes column A about 200 characters wide. It is set again on every
                // pass, but always to the same value.
                instructionsSheet.SetColumnWidth(0, 51200);
            }
        }

        /// <summary>
        /// Makes one whole line bold inside the rich text string, using the character range
        /// computed below.
        /// </summary>
        private void RichTextStringApplyFont(IRichTextString rts, string[] texts, int textIndex, IFont boldFont)
        {
            int startIndex = 0;
            int endIndex = 0;
            SetRichTextStringApplyIndex(texts, textIndex, out startIndex, out endIndex);


            rts.ApplyFont(startIndex, endIndex, boldFont);
        }

        /// <summary>
        /// Computes the start and end character offsets of line textIndex, counting 2 characters
        /// for each CRLF. For "ab\r\ncde\r\nf" and index 1, start = 2 + 2 = 4 and end = 4 + 3 = 7,
        /// which covers "cde".
        /// </summary>
        private void SetRichTextStringApplyIndex(string[] texts, int textIndex, out int startIndex, out int endIndex)
        {
            startIndex = 0;
            endIndex = 0;
            for (int i = 0; i < textIndex; i++)
            {
                startIndex += texts[i].Length;
                startIndex += "\r\n".Length;
            }
            endIndex = startIndex + texts[textIndex].Length;
        }
    }
}
