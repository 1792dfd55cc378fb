/*
 * Static entry points for Excel-based printing: building a blank template from form metadata,
 * filling bill data into stored templates, validating uploaded template workbooks, and packing
 * per-bill workbooks into a zip archive. The fill methods construct an ExportData with a forExport
 * flag and an InvokeType, and leave the rendering to its ToBuffer overloads; most overloads here
 * only forward, with InvokeType.Client as the default. Template validation loads the bytes as an
 * NPOI workbook and checks the DataSource and Template sheets. The zip variants produce one
 * workbook per bill, name each entry, and hand the list to ToZipFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ExcelPrint.Core.Export;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using NPOI;
using NPOI.OpenXml4Net.OPC;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.ExcelPrint.Core
{
    public static class ExcelPrintUtils
    {
        /// <summary>
        /// Builds the template in server mode from the form metadata and returns the serialized
        /// workbook bytes.
        /// </summary>
        public static byte[] CreateTemplate(Context ctx, FormMetadata metadata)
        {
            var template = new ExportTemplate(ctx, metadata, type: InvokeType.Server);
            return template.ToBuffer();
        }

        /// <summary>
        /// Fills the selected bills into the templates with forExport false, so this is the print
        /// path; the export-action methods below differ in passing true.
        /// </summary>
        public static byte[] FillBillDataToTemplate(Context ctx, string formId,
            DynamicObjectCollection templates, Dictionary<string, object> printPara,
            Dictionary<string, string> billPks, bool isMerged,
            Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var export = new ExportData(ctx, formId, isMerged, forExport: false, type: InvokeType.Client);
            return export.ToBuffer(templates, printPara, billPks, selectedEntityIds);
        }

        /// <summary>
        /// Reports whether the bytes parse as a workbook whose DataSource B3 cell matches
        /// targetFormId and which has a Template sheet. Validation runs with throwException false,
        /// so a mismatch returns false with msg set; only a load failure reaches the catch, which
        /// puts the exception text into msg.
        /// </summary>
        public static bool TemplateIslegal(byte[] template, string targetFormId, out string msg)
        {
            msg = "";
            try
            {
                var wb = template.LoadWorkbook();
                return TemplateIsAvailable(wb, targetFormId, ref msg, false);
            }
            catch (Exception ex)
            {
                msg = string.Format(ResManager.LoadKDString("模板文件解析失败。error:{0}", "00222215030032518", SubSystemType.BOSSERVICE), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only checks that the bytes can be loaded as a workbook; the loaded workbook is
        /// discarded. Returns true with an empty msg on success, and false with the localized
        /// parse-failure message otherwise.
        /// </summary>
        public static bool TemplateIsException(byte[] template, out string msg)
        {
            msg = "";
            try
            {
                var wb = template.LoadWorkbook();
                return true;
            }
            catch (Exception ex)
            {
                msg = string.Format(ResManager.LoadKDString("模板文件解析失败。error:{0}", "00222215030032518", SubSystemType.BOSSERVICE), ex.Message);
                return false;
            }
        }

        public static byte[] FillBillDataToTemplateForExportAction(Context ctx, string formId,
            DynamicObjectCollection templates, Dictionary<string, object> printPara,
            Dictionary<string, string> billPks, bool isMerged,
            Dictionary<string, List<string>> selectedEntityIds = null)
        {
            // Passing InvokeType.Client positionally selects the eight-parameter overload, which
            // builds ExportData with forExport true.
            return FillBillDataToTemplateForExportAction(ctx, formId, templates, printPara, billPks, isMerged, InvokeType.Client, selectedEntityIds);
        }

        public static byte[] FillBillDataToTemplateForExportAction(Context ctx, string formId,
            DynamicObjectCollection templates, Dictionary<string, object> printPara,
            Dictionary<string, string> billPks, bool isMerged, InvokeType type = InvokeType.Client,
            Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var export = new ExportData(ctx, formId, isMerged, forExport: true, type: type);
            return export.ToBuffer(templates, printPara, billPks, selectedEntityIds);
        }

        #region 使用WPS打开模板文件另存，会使得邮件编辑等功能中的 WorkbookPart,WorksheetPart 等对象无法被加载，从而NPOI读取模板是发生找不到sheet

        /// <summary>
        /// Opens the bytes as an OPC package, parses only the /xl/worksheets/sheet1.xml part, and
        /// returns true as soon as a worksheet element carries an xmlns declaration whose value
        /// contains the marker host string. A package without that part, or without such a
        /// declaration, returns false.
        /// </summary>
        public static bool TemplateIsSavedWithWPS(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                var oPCpackage = OPCPackage.Open(ms);
                var parts = oPCpackage.GetParts();
                foreach (var part in parts)
                {
                    if (part.PartName.URI.OriginalString.Equals("/xl/worksheets/sheet1.xml"))
                    {
                        XmlDocument xmlDocument = POIXMLDocumentPart.ConvertStreamToXml(part.GetInputStream());
                        var nodes = xmlDocument.GetElementsByTagName("worksheet");
                        foreach (XmlElement element in nodes)
                        {
                            foreach (XmlAttribute attr in element.Attributes)
                            {
                                if (attr.Name.StartsWith("xmlns") && attr.Value.Contains("www.wps.cn"))
                                    return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        #endregion 使用WPS打开模板文件另存，会使得邮件编辑等功能中的 WorkbookPart,WorksheetPart 等对象无法被加载，从而NPOI读取模板是发生找不到sheet

        /// <summary>
        /// 模板单据标识检查
        /// 
        /// [模板文件]的DataSource表单中的B3中固定为表单的唯一标识
        /// [模板文件]的Template表单不存在，说明模板文件损坏。
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="formId"></param>
        /// <param name="throwException"></param>
        /// <returns></returns>
        public static bool TemplateIsAvailable(IWorkbook wb, string formId, ref string errMsg, bool throwException = true, string templateName = "")
        {
            // The DataSource check runs first; the Template sheet is only looked up when the
            // form-id check passed, so at most one error message is produced.
            bool isAvailable = false;
            var ws = wb.GetSheet("DataSource");
            if (ws != null)
            {
                // Row index 2 and cell index 1 are zero-based, i.e. cell B3. A missing row or
                // cell, a non-string cell, or a value that differs from formId other than in
                // letter case all leave isAvailable false.
                var noticeRow = ws.GetRow(2);
                if (noticeRow != null)
                {
                    var targetCell = noticeRow.GetCell(1);
                    isAvailable = targetCell != null && targetCell.CellType == CellType.String && targetCell.StringCellValue.EqualsIgnoreCase(formId);
                }
            }
            if (!isAvailable)
            {
                errMsg = string.Format(ResManager.LoadKDString("模板的单据标识与当前打印单据的唯一标识不一致。请检查模板文件的 {0} 页签的 B3 单元格是否为 {1}。", "00222215030033319", SubSystemType.BOSSERVICE), "DataSource", formId);
                // When a template name is given the message is prefixed with it, e.g. name Sales
                // and message M give "[Sales] M".
                if (!templateName.IsNullOrEmptyOrWhiteSpace())
                {
                    errMsg = string.Format("[{0}] {1}", templateName, errMsg);
                }
                // With throwException false the caller gets false plus errMsg instead of an
                // exception.
                if (throwException)
                {
                    throw new Exception(errMsg);
                }
            }
            if (isAvailable)
            {
                ws = wb.GetSheet("Template");
                isAvailable = ws != null;
                if (!isAvailable)
                {
                    errMsg = string.Format(ResManager.LoadKDString("模板异常，请检查模板文件的 {0} 页签是否存在。", "00222215030033320", SubSystemType.BOSSERVICE), "Template");
                    if (!templateName.IsNullOrEmptyOrWhiteSpace())
                    {
                        errMsg = string.Format("[{0}] {1}", templateName, errMsg);
                    }
                    if (throwException)
                    {
                        throw new Exception(errMsg);
                    }
                }
            }
            return isAvailable;
        }

        /// <summary>
        /// Case-insensitive membership test: "abc".IsContained("ABC", "x") is true, and a null list
        /// gives false.
        /// </summary>
        public static bool IsContained(this string str, params string[] list)
        {
            return list != null && list.Any(s => s.EqualsIgnoreCase(str));
        }
        /// <summary>
        /// 解析XML，调用此方法可以禁用DTD
        /// </summary>
        /// <param name="strXml">xml字符串</param>
        /// <returns>System.Xml.XmlDocument</returns>
        public static XmlDocument LoadXmlSafely(string strXml)
        {
            // Prohibiting DTD processing makes a document that contains a DTD fail with an
            // XmlException instead of expanding entities, and the null resolver keeps the reader
            // from fetching external resources.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null; // set XmlResolver null
            using (StringReader sr = new StringReader(strXml))
            {
                XmlReader reader = XmlReader.Create(sr, settings);
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                return doc;
            }
        }

        /// <summary>
        /// 解析打印设置的json参数，描述信息固定了key：excelPrintParameterSetting
        /// </summary>
        /// <param name="json"></param>
        public static Dictionary<string, Object> LoadExcelPrintParamsFromJSON(string json)
        {
            json = StringUtils.FixedOrcalXMLString(json);
            // Blank input or the bare "<Root />" value means no settings are stored, so null is
            // returned without parsing.
            if (!String.IsNullOrWhiteSpace(json) && json != "<Root />")
            {
                var array = new JSONArray(json);
                // Returns the first array element whose key entry equals
                // excelPrintParameterSetting; the whole element dictionary is returned, not just
                // one value from it.
                foreach (Dictionary<string, object> item in array)
                {
                    if (item["key"] != null && item["key"].Equals("excelPrintParameterSetting"))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public static List<Tuple<string, byte[]>> FillBillDataOneByOne(Context ctx, string formId,
            Dictionary<string, object> printPara, string templateId, List<string> billPks, out string templateName)
        {
            return FillBillDataOneByOne(ctx, formId, printPara, templateId, billPks, InvokeType.Client, out templateName, null);
        }

        /// <summary>
        /// Renders each bill in billPks into its own workbook from a single template in non-merged
        /// print mode; in each tuple Item1 is the string later used in file names and name lookups,
        /// and Item2 is the workbook bytes, while templateName is set by ExportData.
        /// </summary>
        public static List<Tuple<string, byte[]>> FillBillDataOneByOne(Context ctx, string formId,
            Dictionary<string, object> printPara, string templateId, List<string> billPks, InvokeType type, out string templateName, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var export = new ExportData(ctx, formId, false, false, type);
            return export.ToBuffer(templateId, billPks, printPara, out templateName, selectedEntityIds);
        }

        public static byte[] FillBillDataOneByOneInZip(Context ctx, string formId,
            Dictionary<string, object> printPara, Dictionary<string, string> dctPks, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            return FillBillDataOneByOneInZip(ctx, formId, printPara, dctPks, InvokeType.Client, selectedEntityIds);
        }

        /// <summary>
        /// dctPks maps a template id to a comma-separated list of bill keys; each template is
        /// rendered bill by bill and every workbook becomes one zip entry. An empty dictionary
        /// yields a zip with no entries.
        /// </summary>
        public static byte[] FillBillDataOneByOneInZip(Context ctx, string formId,
            Dictionary<string, object> printPara, Dictionary<string, string> dctPks, InvokeType type = InvokeType.Client, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var files = new List<Tuple<string, byte[]>>();
            foreach (var pair in dctPks)
            {
                var templateId = pair.Key;
                var billPks = pair.Value.Split(',').ToList();
                string templateName;
                var list = ExcelPrintUtils.FillBillDataOneByOne(ctx, formId, printPara, templateId, billPks, type, out templateName, selectedEntityIds);
                for (int i = 1; i <= list.Count; i++)
                {
                    var item = list[i - 1];
                    // Entry names join the template name, the current time to the second, the
                    // 1-based position padded to five digits and the item key; the third workbook
                    // of a template gets 00003. The position keeps names within one template
                    // distinct even when the timestamp repeats.
                    files.Add(Tuple.Create($"{templateName}_{DateTime.Now.ToString("yyyyMMddHHmmss")}{i:D5}_{item.Item1}.xlsx", item.Item2));
                }
            }
            return ExcelPrintUtils.ToZipFile(files);
        }

        public static byte[] FillBillDataOneByOneInZip(Context ctx, string formId,
            Dictionary<string, object> printPara, Dictionary<string, string> dctPks, string exportDynamicFileName, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            return FillBillDataOneByOneInZip(ctx, formId, printPara, dctPks, exportDynamicFileName, InvokeType.Client, selectedEntityIds);
        }

        /// <summary>
        /// Uses the dynamic file-name expression when one is given and otherwise falls back to the
        /// timestamp-naming overload. Unlike that overload, an empty dctPks returns null here
        /// rather than an empty archive.
        /// </summary>
        public static byte[] FillBillDataOneByOneInZip(Context ctx, string formId,
            Dictionary<string, object> printPara, Dictionary<string, string> dctPks, string exportDynamicFileName, InvokeType invokeType, Dictionary<string, List<string>> selectedEntityIds)
        {
            if (exportDynamicFileName.IsNullOrEmptyOrWhiteSpace())
            {
                return ExcelPrintUtils.FillBillDataOneByOneInZip(ctx, formId, printPara, dctPks, invokeType, selectedEntityIds);
            }
            List<Tuple<string, byte[]>> files = new List<Tuple<string, byte[]>>();
            if (dctPks.IsEmpty())
            {
                return null;
            }
            var allBillIds = new List<string>();
            var allTemplateIds = new List<string>();

            // Builds two parallel lists so that index n holds a bill id and the template it is
            // printed with; a bill listed under two templates appears twice, once per template.
            foreach (var pair in dctPks)
            {
                var billIds = pair.Value.Split(',');
                if (!billIds.IsEmpty())
                {
                    foreach (var billId in billIds)
                    {
                        allBillIds.Add(billId);
                        allTemplateIds.Add(pair.Key);
                    }
                }
            }
            var exportData = new ExportData(ctx, formId, false, false, invokeType);
            //获取打印模板对应的导出文件名
            Dictionary<string, string> exportFileNameDic = new Dictionary<string, string>();
            if (!allBillIds.IsEmpty())
            {
                // The returned names are looked up by bill key and template id joined with an
                // underscore, e.g. bill 1001 under template T1 is found under 1001_T1.
                exportFileNameDic = exportData.GetExportDynamicFileNames(formId, allBillIds.ToArray(), allTemplateIds.ToArray(), exportDynamicFileName);
            }
            foreach (var pair in dctPks)
            {
                var templateId = pair.Key;
                var billPks = pair.Value.Split(',').ToList();
                string templateName;
                // One ExportData instance serves all templates here, whereas the fallback path
                // creates a new one for each template.
                var list = exportData.ToBuffer(templateId, billPks, printPara, out templateName, true, selectedEntityIds);
                for (int i = 1; i <= list.Count; i++)
                {
                    var item = list[i - 1];
                    string fileName = string.Empty;
                    if (exportFileNameDic.ContainsKey(item.Item1 + "_" + templateId))
                    {
                        fileName = exportFileNameDic[item.Item1 + "_" + templateId];
                    }
                    // A dynamic name gets the .xlsx suffix and is kept only for its first
                    // workbook; a later workbook that resolves to the same name is left out of the
                    // archive. Workbooks without a dynamic name use the timestamp naming instead.
                    if (!fileName.IsNullOrEmptyOrWhiteSpace())
                    {
                        fileName = $"{fileName}.xlsx";
                        if (files.FindIndex(p => p.Item1.Equals(fileName)) == -1)
                        {
                            files.Add(Tuple.Create(fileName, item.Item2));
                        }
                    }
                    else
                    {
                        files.Add(Tuple.Create($"{templateName}_{DateTime.Now.ToString("yyyyMMddHHmmss")}{i:D5}_{item.Item1}.xlsx", item.Item2));
                    }
                }
            }
            return ExcelPrintUtils.ToZipFile(files);
        }

        /// <summary>
        /// Writes each tuple as one entry in list order, taking the entry name from Item1 and the
        /// content from Item2.
        /// </summary>
        public static byte[] ToZipFile(List<Tuple<string, byte[]>> fileDatas)
        {
            byte[] result = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipOutputStream zipoutputstream = new ZipOutputStream(ms))
                {
                    foreach (var fileData in fileDatas)
                    {
                        zipoutputstream.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(fileData.Item1));
                        zipoutputstream.Write(fileData.Item2, 0, fileData.Item2.Length);
                    }
                }
                // The array is read after the zip stream has been disposed, because disposing it
                // writes the archive's trailing directory; MemoryStream.ToArray still works on a
                // closed stream.
                result = ms.ToArray();
            }
            return result;
        }
    }
}
