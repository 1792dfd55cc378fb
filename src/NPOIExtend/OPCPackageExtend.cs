/*
 * Opens an xlsx package from bytes or a stream, repairs it in place and returns it as bytes or an
 * NPOI XSSFWorkbook, as WorkbookExtend does by chaining Create, Repaire and ToBuffer or
 * ToXSSFWorkbook. Repaire first drops unusable charset elements from fonts in /xl/styles.xml, then
 * adds a legacyDrawingHF element to each sheet linked to vmlDrawing1.vml. Each pass parses a part,
 * edits it and writes it back over that part.
 */
using NPOI;
using NPOI.OpenXml4Net.OPC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend
{
    /// <summary>
    /// OPCPackage帮助类
    /// </summary>
    public static class OPCPackageExtend
    {
        public static OPCPackage Create(byte[] buffer)
        {
            // The bytes are wrapped in a memory stream that is disposed once Open returns.
            using (var stream = new MemoryStream(buffer))
            {
                return OPCPackage.Open(stream);
            }
        }

        public static OPCPackage Create(Stream ms)
        {
            // A null stream is replaced by an empty one, so the copy below starts with no content.
            if (ms == null)
            {
                ms = new MemoryStream();
            }
            MemoryStream streamCopy = new MemoryStream((int)ms.Length);
            // Rewinds the source so the copy holds the whole stream, whatever position the caller
            // left it at; this needs a seekable stream.
            ms.Position = 0;
            // Copy stream
            StreamHelper.CopyStream(ms, streamCopy);
            // Position the location of the content stream to the beginning of the stream
            streamCopy.Position = 0;
            // The package is opened over the private copy, so it does not read from the caller's
            // stream afterwards.
            return OPCPackage.Open(streamCopy);
        }

        /// <summary>
        /// Styles are repaired before the sheets; both passes change the package in place, and the
        /// same instance is returned so calls can be chained.
        /// </summary>
        public static OPCPackage Repaire(this OPCPackage pkg)
        {
            RepairStyleXmlDocument(pkg);
            SetSheetHFDrawing(pkg);
            return pkg;
        }

        /// <summary>
        /// 把OPCPackage对象转为POIXMLDocument扩展类XSSFWorkbook
        /// </summary>
        /// <param name="pkg">OPCPackage对象</param>
        public static NPOI.XSSF.UserModel.XSSFWorkbook ToXSSFWorkbook(this OPCPackage pkg)
        {
            return new NPOI.XSSF.UserModel.XSSFWorkbook(pkg);
        }


        public static byte[] ToBuffer(this OPCPackage pkg)
        {
            using (var ms = new MemoryStream())
            {
                pkg.Save(ms);
                return ms.ToArray();
            }
        }

        public static PackagePart GetPart(this OPCPackage pkg, string uri)
        {
            // The string is parsed as a relative or absolute URI before the lookup.
            return pkg.GetPart(PackagingUriHelper.ParseUri(uri, UriKind.RelativeOrAbsolute));
        }
        /// <summary>
        /// 修复styles.xml中包含的无用的标签
        /// </summary>
        /// <param name="pkg"></param>
        private static void RepairStyleXmlDocument(this OPCPackage pkg)
        {
            // Expects the package to contain /xl/styles.xml.
            var styleCollection = pkg.GetPart("/xl/styles.xml");
            var stydocs = POIXMLDocumentPart.ConvertStreamToXml(styleCollection.GetInputStream());
            RepairStyle(stydocs);
            WriteToPackageOutputStream(stydocs, styleCollection);
        }

        /// <summary>
        /// 设置sheet中的legacyDrawingHF节点
        /// </summary>
        /// <param name="pkg"></param>
        private static void SetSheetHFDrawing(this OPCPackage pkg)
        {
            // Matches every part whose name starts with /xl/worksheets/_rels, which holds the
            // worksheets' relationship parts.
            List<PackagePart> relPart = pkg.GetPartsByName(new Regex("^/xl/worksheets/_rels"));
            foreach (var rel in relPart)
            {
                var rid = GetVmlDrawingRId(rel);
                // An empty id means the sheet has no matching drawing relationship, so it is
                // skipped.
                if (rid.Length > 0)
                {
                    // Example: /xl/worksheets/_rels/sheet1.xml.rels gives the segment
                    // sheet1.xml.rels, then sheet1.xml, which is looked up as
                    // /xl/worksheets/sheet1.xml; if no such part exists, the sheet is skipped.
                    var segs = rel.PartName.Name.Split('/');
                    var seg = segs[segs.Length - 1];
                    var sheetName = seg.Replace(".rels", string.Empty);
                    var sheetPart = GetPart(pkg, "/xl/worksheets/" + sheetName);
                    if (sheetPart != null)
                    {
                        SetLegacyDrawingHF(sheetPart, rid);
                    }
                }
            }
        }

        /// <summary>
        /// 获取sheetPart的rels中关联到vmlDrawing的Id(rid)
        /// </summary>
        /// <param name="sheetPart"></param>
        /// <returns></returns>
        private static string GetVmlDrawingRId(this PackagePart sheetPart)
        {
            var relDoc = POIXMLDocumentPart.ConvertStreamToXml(sheetPart.GetInputStream());
            var list = relDoc.GetElementsByTagName("Relationship");
            // Every attribute of a Relationship is scanned before the decision is made, so the
            // order of Target and Id does not matter.
            foreach (XmlElement node in list)
            {
                //Target="../drawings/vmlDrawing1.vml" Id="rId1"
                bool isvmlDrawing = false;
                string rid = string.Empty;
                foreach (XmlAttribute item in node.Attributes)
                {
                    // Only a target ending in vmlDrawing1.vml counts, compared without regard to
                    // case; a relationship pointing at vmlDrawing2.vml is not matched.
                    if (item.Name.Equals("Target", StringComparison.OrdinalIgnoreCase)
                        && item.Value.EndsWith("vmlDrawing1.vml", StringComparison.OrdinalIgnoreCase))
                    {
                        isvmlDrawing = true;
                    }
                    else if (item.Name.Equals("Id", StringComparison.OrdinalIgnoreCase))
                    {
                        rid = item.Value;
                    }
                }
                if (isvmlDrawing)
                {
                    // Returns the Id of the first matching Relationship, which is empty if that
                    // element has no Id attribute.
                    return rid;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 设置指定把sheet指定rid设置为LegacyDrawingHF
        /// </summary>
        /// <param name="sheetPart"></param>
        /// <param name="rId"></param>
        private static void SetLegacyDrawingHF(this PackagePart sheetPart, string rId)
        {
            using (var sr = new StreamReader(sheetPart.GetInputStream()))
            {
                var strSheet = sr.ReadToEnd();
                var endTag = "</worksheet>";
                // The element is put in as text before the first element that the schema orders
                // after it, or else before the closing worksheet tag. A sheet that does not end
                // exactly with that tag, including one with trailing whitespace, is left unchanged.
                if (strSheet.EndsWith(endTag, StringComparison.OrdinalIgnoreCase))
                {
                    // endTag is always found because the text ends with it, so Min never sees an
                    // empty sequence. Example: with <tableParts at 900 and </worksheet> at 1000,
                    // the element goes in at 900.
                    var index = new[] { "<drawingHF", "<picture", "<oleObjects", "<controls", "<webPublishItems", "<tableParts", "<extLst", endTag }
                        .Select(tag => strSheet.IndexOf(tag, StringComparison.Ordinal)).Where(i => i >= 0).Min();
                    // The r:id attribute relies on the r prefix being declared in the sheet XML,
                    // because the text is parsed again on the next line.
                    var legacyDrawingHF = strSheet.Insert(index, string.Format("<legacyDrawingHF r:id=\"{0}\"/>", rId));
                    XmlDocument xmlDocument = ExcelPrintUtils.LoadXmlSafely(legacyDrawingHF);
                    WriteToPackageOutputStream(xmlDocument, sheetPart);
                }
            }
        }

        /// <summary>
        /// 修复Style节点
        /// </summary>
        /// <param name="doc"></param>
        private static void RepairStyle(XmlDocument doc)
        {
            // Only the fonts section is repaired; other style sections are left as they are.
            RepairFonts(doc);
        }

        /// <summary>
        /// 修复Fonts节点
        /// </summary>
        /// <param name="doc"></param>
        private static void RepairFonts(XmlDocument doc)
        {
            // Every fonts element in the document is handled, wherever it sits.
            XmlNodeList fonts = doc.GetElementsByTagName("fonts");
            foreach (XmlNode node in fonts)
            {
                //fonts
                RepairFonts(node);
            }
        }

        /// <summary>
        /// 修复Font节点:去除值为0或无效的charset
        /// </summary>
        /// <param name="fonts"></param>
        private static void RepairFonts(XmlNode fonts)
        {
            foreach (XmlNode node in fonts)
            {
                //font
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    var child = node.ChildNodes[i];
                    // Only the first charset child of each font is handled; the break after it
                    // leaves any later ones in place.
                    if (child.Name.Equals("charset", StringComparison.OrdinalIgnoreCase))
                    {
                        if (child.Attributes.Count == 0)
                        {
                            node.RemoveChild(child);
                            break;
                        }
                        foreach (XmlAttribute attr in child.Attributes)
                        {
                            if (attr.Name.Equals("val", StringComparison.OrdinalIgnoreCase))
                            {
                                var charset = 0;
                                // A val that parses to a nonzero integer, such as 134, keeps the
                                // element; 0 or a non-number such as abc removes it.
                                if (int.TryParse(attr.Value, out charset) && (charset != 0))
                                {
                                    break;
                                }
                                node.RemoveChild(child);
                                break;
                            }
                        }
                        // A charset that has attributes but no val is kept.
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// 把XML对象写入到Package中
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="part"></param>
        private static void WriteToPackageOutputStream(XmlDocument doc, PackagePart part)
        {
            // The output stream is disposed right after the XML is saved into it.
            using (Stream stm = part.GetOutputStream())
            {
                StreamHelper.SaveXmlInStream(doc, stm);
            }
        }

    }
}
