/*
 * Draws a text watermark over an XSSF sheet's print area as one text box filled with the repeated
 * text. The JSON and text-only entry points pick a bold 12-point font, estimate the text's pixel
 * width and pass fixed spacing to the detailed Add. That method works out how many copies fit
 * across and down, builds the repeated string and anchors a non-moving text box over the print
 * area. It then sets the text fill's alpha from the transparency. The string is laid out in one of
 * two ways depending on IsWPS, and exceptions in the drawing code are logged rather than rethrown.
 */
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Kingdee.BOS.ExcelPrint.Core.Export
{
	/// <summary>
    /// 导出水印
    /// </summary>
    public class Watermark
    {

        /// <summary>
        /// Does nothing for a null sheet or blank text. The first two items from
        /// GetPrintAreaInPixel2 are used as the print area's width and height in pixels, and the
        /// last two as the anchor's far corner.
        /// </summary>
        public void Add(XSSFSheet sheet, XSSFFont font, string singleText, int singleTextWidth, int singleTextHeight, int spacingCount, int rotation, int transparency)
        {
            if (sheet == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(singleText))
            {
                return;
            }

            try
            {
                var printArea = sheet.GetPrintAreaInPixel2();

                // Worked example: an 850-pixel-wide area and 100-pixel text give 850 % 100 = 50
                // and 50 / 100 = 0.5. That is above 0.4, so 8.5 is rounded up to 9 copies per
                // line, and any result above 16 is capped at 16.
                var textWidthWaterMarkultiple = (printArea.Item1 % singleTextWidth) / (double)singleTextWidth;
                //如果取余的结果为大于40%，每行则多算一个，否则不多算
                bool remainderMoreThanForty = textWidthWaterMarkultiple > 0.4 ? true : false;

                //打印区域的宽度除以水印的宽度， 如果取余的结果为大于40%，每行则多算一个，否则不多算
                double heightGetWaterMarkCount = printArea.Item1 / (double)singleTextWidth;

                //横向要放置的数量
                int cellWidth = remainderMoreThanForty ? (int)Math.Ceiling(heightGetWaterMarkCount) : (int)Math.Floor(heightGetWaterMarkCount);
                //修改算式，最大显示16列，a4一般都为16列， excel2013版本NPOI导出，解析超过16列会导致excel2013版本打开显示96列，与其他版本不一致，因此限制最大为16列
                cellWidth = cellWidth > 16 ? 16 : cellWidth;

                //纵向有几个，也就有几个水印换行，可以理解为行数

                //纵向行数
                int cellHeight = (int)Math.Ceiling(printArea.Item2 / (double)(singleTextHeight * spacingCount));

                // This is the row count with every line filled, ignoring spacing. For a
                // 400-pixel-high area and 20-pixel lines it is 20, against 400 / (20 * 4) = 5
                // spaced rows in cellHeight. maxColCount then spreads 9 * 20 = 180 slots over the
                // spacing of 4, giving 45 copies.
                int oldCellHeight = (int)Math.Ceiling(printArea.Item2 / (double)singleTextHeight);
                //横向要放置的数量
                int maxColCount = (int)Math.Ceiling((cellWidth * oldCellHeight) / (double)spacingCount);
                List<string> listStr = new List<string>();
                // In the IsWPS layout, each of the cellHeight lines holds cellWidth copies
                // separated by seven spaces. Otherwise maxColCount single copies are listed, and
                // the text box's column count lays them out across.
                if (IsWPS())
                {
                    for (int i = 0; i < cellHeight; i++)
                    {
                        StringBuilder sbTextAlign = new StringBuilder();
                        for (int j = 0; j < cellWidth; j++)
                        {
                            sbTextAlign.Append(singleText + "       ");
                        }
                        listStr.Add(sbTextAlign.ToString());
                    }
                }
                else
                {
                    for (int i = 0; i < maxColCount; i++)
                    {
                        listStr.Add(singleText);
                    }
                }

                List<string> listWrapStr = new List<string>();
                for (int i = 0; i < spacingCount; i++)
                {
                    listWrapStr.Add("\r\n");
                }
                // Copies are joined by spacingCount "\r\n" pairs, so with spacing 4 there are four
                // line breaks between neighbouring copies and none after the last.
                string wmString = String.Join(String.Join("", listWrapStr), listStr);

                var pageWidthValue = printArea.Item3;
                var pageHeightValue = printArea.Item4;

                #region 创建文本框
                // The box is anchored from the top-left cell to column pageHeightValue and row
                // pageWidthValue. DontMoveAndResize keeps it fixed when rows or columns change
                // size.
                var anchor = new XSSFClientAnchor(0, 0, 5, 5, 0, 0, pageHeightValue, pageWidthValue)
                {
                    AnchorType = AnchorType.DontMoveAndResize
                };

                var txtbox = sheet.CreateTextbox(anchor);
                var ctShape = txtbox.GetCTShape();
                NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TextBody tb = ctShape.txBody;
                CT_TextBodyProperties bodyPr = tb.bodyPr;
                // Clipping both ways with 1-unit insets keeps overflowing text cut at the box
                // edges.
                bodyPr.horzOverflow = ST_TextHorzOverflowType.clip;
                bodyPr.vertOverflow = ST_TextVertOverflowType.clip;
                bodyPr.tIns = 1;
                bodyPr.bIns = 1;
                bodyPr.lIns = 1;
                bodyPr.rIns = 1;
                // Splitting the body into cellWidth text columns is what spreads the single-copy
                // list across the page.
                bodyPr.numCol = cellWidth;
                
                XSSFRichTextString richTextString = new XSSFRichTextString(wmString);
                richTextString.ApplyFont(font);
                txtbox.SetText(richTextString);

                #region set transparency
                //System.Xml.XmlDocument文档对象模型－Document Object Model（DOM）
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                //System.Xml.XmlNode表示文档树中的单个节点
                XmlNode xColor = xmlDoc.CreateNode(XmlNodeType.Element, "sysClr", "");
                XmlNode xColorAlpha = xmlDoc.CreateNode(XmlNodeType.Element, "alpha", "");
                System.Xml.XmlAttribute xColorAlphaAttri = xmlDoc.CreateAttribute("val");
                int transparencyValue = transparency;
                // DrawingML alpha is in thousandths of a percent. Transparency 80 therefore gives
                // val 20000, 20% opaque, and 0 gives 100000, fully opaque.
                xColorAlphaAttri.Value = ((100 - transparencyValue) * 1000).ToString();
                xColorAlpha.Attributes.Append(xColorAlphaAttri);
                xColor.AppendChild(xColorAlpha);
                CT_SolidColorFillProperties solidFill2 = new CT_SolidColorFillProperties();
                // The alpha element is parsed into a system-colour fill that uses windowText with
                // a three-byte lastClr.
                solidFill2.sysClr = CT_SystemColor.Parse(xColor, null);
                solidFill2.sysClr.val = ST_SystemColorVal.windowText;
                solidFill2.sysClr.lastClr = new byte[3];
                // The fill is set on the first run of the first paragraph of the body that SetText
                // filled.
                tb.p.First().r.First().rPr.solidFill = solidFill2;
                #endregion set transparency

                #endregion

            }
            catch (Exception e)
            {
                Logger.Error("AddWaterMark2", e.Message, e);
            }
        }
/// <summary>
/// Text-only entry point that uses the default transparency of 80.
/// </summary>
public void Add(XSSFSheet sheet, string singleText)
            {
                AddWaterMark(sheet, singleText, 80);
            }

        /// <summary>
        /// A null object adds nothing. Opacity is used only when IsUserParamCtrl is true; otherwise
        /// the watermark text is drawn with transparency 80.
        /// </summary>
        public void Add(XSSFSheet sheet, JSONObject jsonObj)
        {
            if (jsonObj == null)
            {
                return;
            }

            string watermarkText = string.Empty;
            jsonObj.TryGetValue("WatermarkText", string.Empty, ref watermarkText);

            bool isUserParamCtrl = false;
            jsonObj.TryGetValue("IsUserParamCtrl", false, ref isUserParamCtrl);

            if (!isUserParamCtrl)
            {
                AddWaterMark(sheet, watermarkText);
                return;
            }

            double opacityStr = 80;
            // Opacity is read as a double with 80 as its fallback, then converted to int and
            // passed on as the transparency.
            jsonObj.TryGetValue("Opacity", opacityStr, ref opacityStr);

            AddWaterMark(sheet, watermarkText, ObjectUtils.Object2Int(opacityStr));
        }

        /// <summary>
        /// Fixed layout: each text slot is 84 pixels plus the text's estimated width wide and 20
        /// pixels high, with 4 line breaks between copies. Blank text returns before the font is
        /// built.
        /// </summary>
        private void AddWaterMark(XSSFSheet sheet, string singleText, int transparency = 80)
        {
            try
            {
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(singleText))
                {
                    return;
                }

                XSSFFont font = new XSSFFont();
                font.FontHeightInPoints = 12D;
                font.FontName = "宋体";
                font.IsBold = true;

                int textLength = GetTextLengthInPix(singleText);

                var singleTextWidth = 84 + textLength;
                var singleTextHeight = 20;
                var spacingCount = 4;
                var rotation = -2;
                this.Add(sheet, font, singleText, singleTextWidth, singleTextHeight, spacingCount, rotation, transparency);
            }
            catch (Exception e)
            {
                Logger.Error("AddWaterMark", e.Message, e);
            }
        }

        /// <summary>
        /// Characters in U+4E00 to U+9FA5 count 16 pixels each (12 * 4/3), and every other
        /// character counts 8 (6 * 4/3). For "AB" this gives 16, so AddWaterMark uses a 100-pixel
        /// slot width.
        /// </summary>
        private int GetTextLengthInPix(string singleText)
        {
            int t = 0;

            char[] c_a = singleText.ToCharArray();
            int chineseStart = 0x4E00,
                chineseEnd = 0x9FA5;
            foreach (char c in c_a)
            {
                int t_i = (int)c;
                if (t_i >= chineseStart && t_i <= chineseEnd)
                {
                    t++;
                }
            }

            // 中文每个字水印12p 宽度 12*4/3；  
            // 英文每个字母水印6p 宽度 6*4/3；

            return t * 12 * 4 / 3 + (singleText.Length - t) * 6 * 4 / 3;
        }

        /// <summary>
        /// Returns true only when the KET.Application ProgID resolves and Excel.Application does
        /// not. Type.GetTypeFromProgID yields null for an unregistered ProgID, and any exception
        /// counts as false.
        /// </summary>
        private bool IsWPS()
        {
            try
            {
                Type wpsType = Type.GetTypeFromProgID("Excel.Application");
                Type etType = Type.GetTypeFromProgID("KET.Application");
                if (etType != null && wpsType == null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
