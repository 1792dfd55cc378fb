/*
 * Turns a note-print template into the rows of an Excel export template. The constructor parses
 * the template XML into a report model and keeps its page. GetExcelTemplateRows then splits the
 * page's objects into horizontal bands and turns each band into a row of cell values. Grids are
 * expanded row by row, recursing into nested grids and layout-grid rows. Each cell becomes a
 * `${...}` keyword built from the bound field's entity key, name and locale, or else literal text,
 * image content or barcode text. Detail rows of grouped data grids are wrapped in
 * GROUP_BEGIN/GROUP_END marker rows.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.NotePrinting;
using Kingdee.BOS.NotePrinting.KDF.Style;
using Kingdee.BOS.NotePrinting.ReportOne;
using Kingdee.BOS.NotePrinting.ReportOne.Common;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Data;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Biz;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.CellValue;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Group;
using Kingdee.BOS.NotePrinting.ReportOne.Common.GUI.Core;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Model;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Model.IO;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Config;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.DataGrid;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.LayoutGrid;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Model.IO;
using Kingdee.BOS.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public class NoteTemplateHandler
    {
        /// <summary>
        /// Set once in the constructor; BsInfo and every field lookup in the row-building methods
        /// read through it.
        /// </summary>
        Kingdee.BOS.Core.Metadata.FormMetadata _formMetadata;
        NotePrintMetadata _noteMetadata;
        ReportModel _model;
        /// <summary>
        /// Root page of the parsed model; GetExcelTemplateRows starts from its children when no
        /// node list is passed.
        /// </summary>
        IR1Page _noteTemplate;

        public Context CTX { get; set; }

        public Kingdee.BOS.Core.Metadata.BusinessInfo BsInfo { get { return _formMetadata.BusinessInfo; } }

        public NoteTemplateHandler(Context ctx, Kingdee.BOS.Core.Metadata.FormMetadata formMetadata, NotePrintMetadata noteMetadata)
        {
            this.CTX = ctx;
            this._formMetadata = formMetadata;
            this._noteMetadata = noteMetadata;

            // The XML is read with a transform chain built from the print configuration nodes, and
            // NoteDataXmlTrans gets the form's BusinessInfo as its object selector so that bound
            // fields resolve against this form while the model is built.
            XmlDocument nodesDoc = ExcelPrintUtils.LoadXmlSafely(_noteMetadata.Xml);
            IR1XmlReader reader = new R1PrintXmlReader();
            reader.SetXmlTransChain(ToolboxLoader.createXmlTransChain(R1PrintConfigReader.getNodes()));
            NoteDataXmlTrans trans = new NoteDataXmlTrans();
            trans.ObjectSelector = this._formMetadata.BusinessInfo;
            _model = reader.FromXml(nodesDoc.DocumentElement, trans);
            _noteTemplate = _model.Page;
        }

        //构造excel模板固定行信息，没有条件格式和数据填充时为null或空，分录行、行集合为单个分录行具体某一行行表达式设置
        public List<Tuple<bool, List<object>>> GetExcelTemplateRows(IList nodes = null)
        {
            // A null argument means the top-level call on the page; recursive calls from
            // AddSubGrid pass the cells of one grid row instead.
            if (nodes == null)
            {
                nodes = ((IContainer)_noteTemplate).getChildren();
            }
            List<AbstractReportObject> nodeList = new List<AbstractReportObject>();
            foreach (object node in nodes)
            {
                nodeList.Add(node as AbstractReportObject);
            }
            // The `as` cast above yields null for nodes that are not AbstractReportObject, so this
            // filter drops those together with signature and layer objects.
            nodeList = nodeList.FindAll(e => !(e is ESignatureObject) && !(e is LayerObject) && e != null);
            List<Tuple<bool, List<object>>> ret = new List<Tuple<bool, List<object>>>();
            // Objects whose getY() divided by 30 gives the same key share one band, and ordering
            // by key emits the bands from top to bottom.
            var rows = nodeList.GroupBy(e => e.getY() / 30).OrderBy(g => g.Key).Select(g => g.ToList());
            // A row is kept only if at least one cell is non-blank, so rows whose cells are all
            // null, empty or whitespace are never added to ret.
            Func<List<object>, bool> checkValue = cells =>
            {
                return cells != null && cells.FindAll(c => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(c)).Count > 0;
            };
            Action<List<object>> addNormalRow = cells =>
            {
                if (checkValue(cells)) ret.Add(Tuple.Create(false, cells));
            };
            Action<List<object>> addEntryRow = cells =>
            {
                if (checkValue(cells)) ret.Add(Tuple.Create(true, cells));
            };
            //行数据转化
            foreach (var row in rows)
            {
                // Splits the band into grid objects (key true) and ordinary print objects (key
                // false); GroupBy keeps the order in which each kind first appears.
                var rowGroup = row.GroupBy(e => e is AbstractGrid);
                foreach (var g in rowGroup)
                {
                    if (g.Key)
                    {
                        //从上到下，Y轴
                        foreach (var obj in g)
                        {
                            addNormalRow(new List<object>());
                            // Each row of a layout grid is flattened into report objects and
                            // recursed with isLayout true, so the sub-rows keep their own
                            // entry/normal flag.
                            if (obj is LayoutGrid)
                            {
                                var grid = obj as LayoutGrid;
                                //从上到下，Y轴
                                for (int i = 0, length = grid.getRowsCount(); i < length; i++)
                                {
                                    //查看布局网格中单元格集合
                                    AddSubGrid(ConvertCellToReportObject(grid.getRow(i).getCells().ToArray()), true);
                                }
                            }
                            else if (obj is AbstractDataGrid)
                            {
                                var grid = obj as AbstractDataGrid;
                                //从上到下，Y轴
                                var length = grid.getRowsCount();
                                var rows2 = new List<AbstractRow>();
                                for (int i = 0; i < length; i++)
                                {
                                    rows2.Add(grid.getRow(i));
                                }
                                // Partitions the grid's rows into group rows (key true) and all
                                // other rows, only to find the grouping fields below.
                                var dataForRowGroup = rows2.GroupBy(r => r is DataGridGroupRow).ToDictionary(grp => grp.Key, grp => grp.ToList());
                                dataForRowGroup.TryGetValue(true, out var groupRows);
                                List<string> groupBindFields = null;
                                if (groupRows != null && groupRows.Count > 0)//查找组分组字段
                                {
                                    // Only groups with according type 1 and a non-blank according
                                    // value count; duplicates are removed so each grouping field
                                    // is handled once per detail row.
                                    groupBindFields = groupRows.Select(r => r as DataGridGroupRow).Select(r => r.getGroup()).ToList()
                                    .FindAll(grp => grp != null && grp.getAccordingType() == 1 && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(grp.getAccording()))
                                    .Select(grp => grp.getAccording()).Distinct().ToList();
                                }
                                var hasGroup = groupBindFields != null && groupBindFields.Count > 0;
                                for (int i = 0; i < length; i++)
                                {
                                    var currRow = grid.getRow(i);
                                    var cells = ConvertCellToReportObject(currRow.getCells().ToArray());
                                    var subGroup = cells.GroupBy(c => c is AbstractGrid);
                                    var subGrid = subGroup.FirstOrDefault(grp => grp.Key);
                                    // A row that holds any nested grid is handed whole to
                                    // AddSubGrid with isLayout false, so every row it produces is
                                    // marked as an entry row.
                                    if (subGrid != null && subGrid.Count() > 0)
                                    {
                                        AddSubGrid(cells);
                                    }
                                    else
                                    {
                                        var printObjGrid = subGroup.FirstOrDefault(grp => !grp.Key);
                                        if (printObjGrid != null && printObjGrid.Count() > 0)
                                        {
                                            // Objects that are not AbstractR1PrintObjectWidthData
                                            // are dropped here and produce no cell.
                                            var printObjs = printObjGrid.Where(o => o is AbstractR1PrintObjectWidthData).Select(o => o as AbstractR1PrintObjectWidthData).ToList();
                                            if (currRow is AbstractDetailRow)
                                            {
                                                if (hasGroup)
                                                {
                                                    // Produces the row `${GROUP_BEGIN}`, which opens the
                                                    // grouped block around the detail row.
                                                    addNormalRow(new List<object>() { GetFullKeyword("GROUP_BEGIN") });
                                                }
                                                //分录行
                                                addEntryRow(GetRowInfoByPrintObjects(printObjs));
                                                if (hasGroup && ret.LastOrDefault() != null)
                                                {
                                                    // Item2 is the list held by the last tuple, so the
                                                    // edits below change the row already stored in ret.
                                                    var currItemSet = ret.Last().Item2;
                                                    foreach (var groupField in groupBindFields)
                                                    {
                                                        var findKey = false;
                                                        for (int j = 0; j < currItemSet.Count; j++)
                                                        {
                                                            var groupKey = currItemSet[j];
                                                            // A cell keyword that contains "." plus the grouping
                                                            // field is marked in place, e.g. "${E.F}" for field
                                                            // "F" becomes "${E.F||GROUP}".
                                                            if (ObjectUtils.Object2String(groupKey).Contains("." + groupField))
                                                            {
                                                                findKey = true;
                                                                currItemSet[j] = AddParameterToKeyword(currItemSet[j].ToString(), "GROUP");
                                                            }
                                                        }
                                                        if (!findKey)//分组汇总的组但是不在表体其它地方出现
                                                            currItemSet.Add(PackageGroupField(groupField));

                                                    }
                                                }
                                                if (hasGroup)
                                                {
                                                    // Closes the grouped block with a `${GROUP_END}`
                                                    // row.
                                                    addNormalRow(new List<object>() { GetFullKeyword("GROUP_END") });
                                                }
                                            }
                                            else if (currRow is AbstractNormalRow)
                                            {
                                                //批量签批为主子结构的一条完整记录，只需模板定义一行即可，将EntryRow重写为NormalRow
                                                addEntryRow(GetRowInfoByPrintObjects(printObjs));

                                                if (ret.LastOrDefault() != null)
                                                {
                                                    // In a normal row of a data grid, any cell bound to
                                                    // a field of an EntryEntity gets "||NotEntry"
                                                    // appended, e.g. "${E.F}" becomes
                                                    // "${E.F||NotEntry}"; cells that do not parse to a
                                                    // field are left unchanged.
                                                    var currItemSet = ret.Last().Item2;
                                                    for (int j = 0; j < currItemSet.Count; j++)
                                                    {
                                                        var exportFlag = ObjectUtils.Object2String(currItemSet[j]);
                                                        var f = FieldCellInfo.Parse(exportFlag).FirstOrDefault();
                                                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(f))
                                                        {
                                                            var field = this.BsInfo.GetField(f.FieldKey);
                                                            if (field != null && field.Entity is EntryEntity)
                                                            {
                                                                currItemSet[j] = AddParameterToKeyword(currItemSet[j].ToString(), "NotEntry");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            addNormalRow(new List<object>());
                        }
                    }
                    else
                    {
                        // Non-grid objects of the band become one normal row, ordered left to
                        // right by GetRowInfoByPrintObjects.
                        var printObjs = g.Select(e => e as AbstractR1PrintObjectWidthData).ToList();
                        addNormalRow(GetRowInfoByPrintObjects(printObjs));
                    }
                }
                // Recurses over one grid row's report objects. With isLayout false, every sub-row
                // is added as an entry row; with isLayout true, each sub-row keeps the flag it was
                // given.
                void AddSubGrid(List<AbstractReportObject> cells, bool isLayout = false)
                {
                    var subRows = GetExcelTemplateRows(cells);
                    foreach (var subRow in subRows)
                    {
                        if (subRow.Item1 || !isLayout)
                            addEntryRow(subRow.Item2);
                        else
                            addNormalRow(subRow.Item2);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Flattens grid cells into report objects. A container with children contributes those
        /// children; otherwise a cell that supports values becomes a new TextObject, bound to the
        /// value if it is a Field, with empty text for a StatField, or with the value's string
        /// form. Null cells and cells that are neither are skipped.
        /// </summary>
        List<AbstractReportObject> ConvertCellToReportObject(object[] cells)
        {
            var reportObjs = new List<AbstractReportObject>();
            foreach (var cell in cells)
            {
                if (cell == null) continue;
                var container = cell as IContainer;
                if (container != null && container.getChildrenCount() > 0)
                {
                    var children = container.getChildren();
                    foreach (var child in children)
                    {
                        // A child that is not an AbstractReportObject is added as null; the filter
                        // at the start of GetExcelTemplateRows removes it when these objects are
                        // recursed.
                        reportObjs.Add(child as AbstractReportObject);
                    }
                }
                else
                {
                    if (cell is ICellValueSupported)
                    {
                        var cellValueSupport = cell as ICellValueSupported;
                        var valueObj = cellValueSupport.getValue();
                        var textObj = new TextObject();
                        if (valueObj is Field)
                        {
                            textObj.GetBindField().SetField(valueObj as Field);
                        }
                        else if (valueObj is StatField)//统计字段
                        {
                            textObj.setText("");
                        }
                        else
                        {
                            textObj.setText(ObjectUtils.Object2String(valueObj));
                        }
                        reportObjs.Add(textObj);
                    }
                }
            }
            return reportObjs;
        }

        /// <summary>
        /// Replaces the last character with "||parameter}", e.g. ("${0001}", "GROUP") gives
        /// "${0001||GROUP}". The keyword must be non-empty and end with the closing brace, since
        /// Substring(0, -1) throws on an empty string.
        /// </summary>
        string AddParameterToKeyword(string keyword, string parameter)
        {
            //${0001||GROUP}
            return $"{keyword.Substring(0, keyword.Length - 1)}||{parameter}}}";
        }

        /// <summary>
        /// Looks up the first dot-separated segment of the grouping field and, if found, returns
        /// `${EntityKey.field||GROUP}`; otherwise null.
        /// </summary>
        string PackageGroupField(string field)
        {
            var entityName = field.Split('.')[0];
            var groupEntity = this.BsInfo.GetField(entityName);
            if (groupEntity != null)
            {
                return GetFullKeyword(groupEntity.EntityKey + "." + field + "||" + "GROUP");
            }
            return null;
        }

        List<object> GetRowInfoByPrintObjects(List<AbstractR1PrintObjectWidthData> printObjs)
        {
            // Sorting by X puts the cells in left-to-right order, so the list index matches the
            // column position within the row.
            printObjs = printObjs.OrderBy(e => e.getX()).ToList();
            var ret = new List<object>();
            foreach (var obj in printObjs)//注意，不判断Visible属性，只要布置了打印对象就应该打印出来
            {
                ret.Add(GetObjectKeyword(obj));
            }
            return ret;
        }
        /// <summary>
        /// Text, picture and barcode objects each get their own keyword format; any other type
        /// yields a null cell.
        /// </summary>
        object GetObjectKeyword(AbstractR1PrintObjectWidthData pObj)
        {
            if (pObj is AbstractTextObject)
            {
                return GetTextObjectString(pObj as AbstractTextObject);
            }
            else if (pObj is PictureObject)
            {
                return GetPictureObjectString(pObj as PictureObject);
            }
            else if (pObj is BarcodeObject)//传BarCode为条码关键字
            {
                return GetBarcodeObjectString(pObj as BarcodeObject);
            }
            return null;
        }
        /// <summary>
        /// 条码对象处理
        /// </summary>
        /// <param name="barcodeObject"></param>
        /// <returns></returns>
        object GetBarcodeObjectString(BarcodeObject barcodeObject)
        {
            // Empty when the barcode has no bound field, in which case its static text is used
            // instead.
            var fieldKey = GetPrintObjFieldString(barcodeObject);
            // Barcode suffix, e.g. "BARCODE_Code 128" for an old-type barcode with no encode type,
            // or "ADVBARCODE_" plus the encode type for a new-type one.
            var barcodeParam = "{0}_{1}".FormatWith(barcodeObject.IsNewType ? "ADVBARCODE" : "BARCODE", barcodeObject.EncodeType == null ? "Code 128" : barcodeObject.EncodeType);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
            {
                fieldKey = barcodeObject.Text;
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
                {
                    // Literal barcode text is not wrapped in `${}`, e.g. "ABC||BARCODE_Code 128";
                    // blank text is returned unchanged with no suffix.
                    fieldKey = "{0}{1}{2}".FormatWith(fieldKey, "||", barcodeParam);
                }
            }
            else
            {
                // A bound barcode becomes e.g. `${X.F||BARCODE_Code 128}`.
                fieldKey = GetFullKeyword("{0}{1}{2}".FormatWith(fieldKey, "||", barcodeParam));
            }
            return fieldKey;
        }
        object GetPictureObjectString(PictureObject pictureObject)
        {
            var fieldKey = GetPrintObjFieldString(pictureObject);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
            {
                // An unbound picture returns its image content as-is instead of a keyword.
                return pictureObject.getImageContent();//图片路径
            }
            return GetFullKeyword(fieldKey);
        }
        object GetTextObjectString(AbstractTextObject abstractTextObject)
        {
            var fieldKey = GetPrintObjFieldString(abstractTextObject);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
            {
                // An unbound text object exports its literal text; a bound one becomes a `${...}`
                // field keyword.
                fieldKey = abstractTextObject.getText();
            }
            else
            {
                fieldKey = GetFullKeyword(fieldKey);
            }
            return fieldKey;
        }
        /// <summary>
        /// Wraps a keyword in the template placeholder syntax, e.g. "GROUP_END" becomes
        /// "${GROUP_END}".
        /// </summary>
        static string GetFullKeyword(string keyword)
        {
            return "{0}{1}{2}".FormatWith("${", keyword, "}");
        }
        ///<summary>
        /// 获取BO对象列
        ///</summary>
        string GetPrintObjFieldString(AbstractR1PrintObjectWidthData obj)
        {
            // Returns null when there is no binding or no bound field, which the callers treat as
            // "use the object's static content".
            var valueObj = obj.GetBindField();
            if (valueObj != null)
            {
                var @field = valueObj.GetField();
                if (@field != null)
                {
                    return GetFieldString(@field, GetLcid(obj));
                }
            }
            return null;
        }
        ///<summary>
        /// 返回多语言ID
        ///</summary>
        static string GetLcid(Kingdee.BOS.NotePrinting.ReportOne.Common.Element.IElement ele)
        {
            // The language ID comes from the element's shared style attributes and, when set,
            // decides the locale suffix in GetFieldString.
            return ((ShareStyleAttributes)ele.GetStyleAttribute()).getLanguageID();
        }

        string GetFieldString(Field @field, string lcid)
        {
            // The field name's first dot-separated segment is looked up on the business info, and
            // that result's EntityKey becomes the keyword prefix.
            var fieldName = field.Name;//销售订单.单据体标识
            var entityName = fieldName.Split('.')[0];
            var e = this.BsInfo.GetField(entityName);
            if (e != null)
            {
                var entity = e.EntityKey;
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(lcid))
                {
                    // With no language ID, e.g. name "A.B" whose segment "A" resolves to entity
                    // key "X" gives "X.A.B".
                    return $"{entity}.{fieldName}";
                }
                else
                {
                    if (FlagConst.TryGetLocale(lcid, out var locale))
                    {
                        // A language ID that FlagConst maps to a locale appends that locale, e.g.
                        // "X.A.B.<locale>"; an unmapped ID is appended unchanged in the next
                        // branch.
                        return $"{entity}.{fieldName}.{locale.ToString()}";
                    }
                    else
                    {
                        return $"{entity}.{fieldName}.{lcid}";
                    }
                }
            }
            else
            {
                // When the first segment is not a field of the form, the name is tried as a
                // sequence-number variable of an entry entity.
                return SeqFieldTryParse(fieldName);//单据头作用域变量
            }
        }
        /// <summary>
        /// Takes the part of the name before the first underscore as an entry-entity key and
        /// returns "EntryKey.SeqFieldKey" when that entity exists and has a non-blank sequence
        /// field. Any exception is swallowed, and every other case returns null.
        /// </summary>
        string SeqFieldTryParse(string fieldName)
        {
            try
            {
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldName))
                {
                    var entryEntityKey = fieldName.Split('_')[0];
                    var entryEntity = this.BsInfo.GetEntryEntity(entryEntityKey);
                    if (entryEntity != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryEntity.SeqFieldKey))
                    {
                        return "{0}.{1}".FormatWith(entryEntity.Key, entryEntity.SeqFieldKey);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
