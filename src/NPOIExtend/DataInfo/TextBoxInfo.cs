/*
 * Wraps spreadsheet drawing shapes and pictures so their anchor cells and text can be read, moved
 * and rewritten. TextBoxInfo exposes an anchor's bounding rows and columns and its shape text as
 * (paragraph index, run index, text) triples. GetTexts produces triples that SetTexts can write
 * back to the same runs. XSSFTextBoxInfo holds the raw anchor and can deep-copy it through an XML
 * round trip, while the one-cell and two-cell subclasses map the bounds onto the anchor's from and
 * to markers. PictureInfo records a picture's position, image bytes and style and works out its
 * height from the sheet's row heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 文本对象
    /// </summary>
    public abstract class TextBoxInfo
    {
        /// <summary>
        /// 获取或设置首行
        /// </summary>
        public abstract int FirstRow { get; set; }

        /// <summary>
        /// 获取或设置首列
        /// </summary>
        public abstract int FirstCol { get; set; }

        /// <summary>
        /// 获取或设置最后一行
        /// </summary>
        public abstract int LastRow { get; set; }

        /// <summary>
        /// 获取或设置最后一列
        /// </summary>
        public abstract int LastCol { get; set; }

        /// <summary>
        /// 获取文本
        /// </summary>
        /// <returns></returns>
        public abstract List<Tuple<int, int, string>> GetTexts();

        /// <summary>
        /// 设置文本
        /// </summary>
        /// <param name="texts">文本集合</param>
        public abstract void SetTexts(List<Tuple<int, int, string>> texts);

        /// <summary>
        /// 设置文本
        /// </summary>
        /// <param name="i">第几个段落</param>
        /// <param name="j">该段落第几个</param>
        /// <param name="text">文本</param>
        public abstract void SetTexts(int i, int j, string text);


    }

    /// <summary>
    /// XSSF的文本对象
    /// </summary>
    public abstract class XSSFTextBoxInfo : TextBoxInfo
    {
        /// <summary>
        /// 创建副本
        /// </summary>
        /// <returns></returns>
        public abstract TextBoxInfo CreateCopy();

        /// <summary>
        /// 原始信息对象
        /// </summary>
        public NPOI.OpenXmlFormats.Dml.Spreadsheet.IEG_Anchor BaseAnchor { get; set; }

        /// <summary>
        /// Keeps a reference to the given anchor, so bound and text setters change that anchor
        /// object itself; CreateCopy gives an independent one.
        /// </summary>
        public XSSFTextBoxInfo(NPOI.OpenXmlFormats.Dml.Spreadsheet.IEG_Anchor anchor)
        {
            BaseAnchor = anchor;
        }

        /// <summary>
        /// 创建锚点副本
        /// </summary>
        /// <returns></returns>
        public NPOI.OpenXmlFormats.Dml.Spreadsheet.IEG_Anchor CreateBaseAnchorCopy()
        {
            // The anchor is written inside a wsDr root declaring the xdr and a prefixes so the
            // fragment parses as a whole drawing; the first cell anchor of the parsed drawing is a
            // fresh object tree, separate from BaseAnchor.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream))
                {
                    writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                    writer.Write("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">");
                    BaseAnchor.Write(writer);
                    writer.Write("</xdr:wsDr>");
                }
                // Read only after the inner using block has disposed the writer, which flushes its
                // buffer into the stream; StreamWriter writes UTF-8 without a byte order mark by
                // default, which matches the decoding here.
                var str = Encoding.UTF8.GetString(stream.ToArray());
                var xmlDoc = ExcelPrintUtils.LoadXmlSafely(str);
                var ctDrawing = NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_Drawing.Parse(xmlDoc, NPOI.POIXMLDocumentPart.NamespaceManager);
                return ctDrawing.CellAnchors.First();
            }

        }


        public override List<Tuple<int, int, string>> GetTexts()
        {
            List<Tuple<int, int, string>> texts = new List<Tuple<int, int, string>>();
            // Only shapes with a text body yield text. Null paragraphs and runs are skipped but
            // still advance the index, so each triple points at the run's real position; a run
            // with no text gives an empty string.
            if (this.BaseAnchor.sp != null && this.BaseAnchor.sp.txBody != null)
            {
                var ps = this.BaseAnchor.sp.txBody.p;
                if (ps != null)
                {
                    for (int i = 0; i < ps.Count; i++)
                    {
                        var p = ps[i];
                        if (p != null)
                        {
                            for (int j = 0; j < p.r.Count; j++)
                            {
                                var r = p.r[j];
                                if (r != null)
                                {
                                    texts.Add(Tuple.Create(i, j, r.t == null ? "" : r.t));
                                }
                            }
                        }
                    }

                }
            }
            return texts;

        }

        public override void SetTexts(List<Tuple<int, int, string>> texts)
        {
            // Each triple is written on its own; a triple that matches no run is ignored.
            foreach (var text in texts)
            {
                SetTexts(text.Item1, text.Item2, text.Item3);
            }

        }

        public override void SetTexts(int pIndex, int rIndex, string text)
        {
            if (this.BaseAnchor.sp != null)
            {
                var ps = this.BaseAnchor.sp.txBody.p;
                // Indexes past the end of the paragraph or run list are ignored and leave the text
                // unchanged.
                if (ps != null && pIndex < ps.Count)
                {
                    var rs = ps[pIndex].r;
                    if (rs != null && rIndex < rs.Count)
                    {
                        var r = rs[rIndex];
                        if (r != null)
                        {
                            r.t = text;
                        }
                    }
                }
            }
        }
    }

    public class OneCellTextBox : XSSFTextBoxInfo
    {
        /// <summary>
        /// 获取真实的Anchor
        /// </summary>
        public NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_OneCellAnchor ActualAnchor { get; set; }


        public OneCellTextBox(NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_OneCellAnchor anchor)
            : base(anchor)
        {
            // The cast gives the same object as BaseAnchor, so both views change together.
            this.ActualAnchor = this.BaseAnchor as NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_OneCellAnchor;
        }
        public override int FirstCol
        {
            get { return ActualAnchor.from.col; }
            set { ActualAnchor.from.col = value; }
        }

        /// <summary>
        /// A one-cell anchor has only a start marker, so the last column equals the first and its
        /// setter does nothing; the box moves only through FirstCol.
        /// </summary>
        public override int LastCol
        {
            get { return ActualAnchor.from.col; }
            set { }
        }

        public override int FirstRow
        {
            get { return ActualAnchor.from.row; }
            set { ActualAnchor.from.row = value; }
        }

        /// <summary>
        /// Like LastCol, this mirrors the start row and ignores writes.
        /// </summary>
        public override int LastRow
        {
            get { return ActualAnchor.from.row; }
            set { }
        }


        public override TextBoxInfo CreateCopy()
        {
            // The copy comes from the XML round trip, so edits to it leave this box's anchor
            // untouched.
            return new OneCellTextBox(CreateBaseAnchorCopy() as NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_OneCellAnchor);
        }
    }

    /// <summary>
    /// 图片对象
    /// </summary>
    public class PictureInfo
    {
        /// <summary>
        /// 首行的索引
        /// </summary>
        public int Row1 { get; set; }

        /// <summary>
        /// 最后一行
        /// </summary>
        public int Row2 { get; set; }


        /// <summary>
        /// 首列
        /// </summary>
        public int Col1 { get; set; }

        /// <summary>
        /// 最后一列
        /// </summary>
        public int Col2 { get; set; }

        /// <summary>
        /// 左上角x位置，以单元格宽度个数计算
        /// </summary>
        public int Dx1 { get; set; }

        /// <summary>
        /// 右下角x距离，以单元格宽度个数计算
        /// </summary>
        public int Dx2 { get; set; }

        /// <summary>
        /// 左上角y坐标，以单元格行高个数计算
        /// </summary>
        public int Dy1 { get; set; }

        /// <summary>
        /// 右下角y坐标，以单元格行高个数计算
        /// </summary>
        public int Dy2 { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 偏移的Sheet
        /// </summary>
        public NPOI.SS.UserModel.ISheet Sheet { get; set; }

        /// <summary>
        /// 图片数据内容
        /// </summary>
        public byte[] PictureData { get; set; }

        /// <summary>
        /// 图片样式
        /// </summary>
        public PictureStyle PicturesStyle { get; set; }


        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="row1"></param>
        /// <param name="row2"></param>
        /// <param name="col1"></param>
        /// <param name="col2"></param>
        /// <param name="dx1"></param>
        /// <param name="dx2"></param>
        /// <param name="dy1"></param>
        /// <param name="dy2"></param>
        /// <param name="pictureData"></param>
        /// <param name="pictureStyle"></param>
        public PictureInfo(NPOI.SS.UserModel.ISheet sheet, int row1, int row2, int col1, int col2, int dx1, int dx2, int dy1, int dy2, byte[] pictureData, PictureStyle pictureStyle)
        {
            this.Row1 = row1;
            this.Row2 = row2;
            this.Col1 = col1;
            this.Col2 = col2;
            this.Dx1 = dx1;
            this.Dx2 = dx2;
            this.Dy1 = dy1;
            this.Dy2 = dy2;
            this.PictureData = pictureData;
            this.PicturesStyle = pictureStyle;
            this.Sheet = sheet;
            // Runs last because GetPictureHeight reads row heights through Sheet, which is
            // assigned just above.
            Height = GetPictureHeight(row1, row2, dy1, dy2);
        }

        /// <summary>
        /// 获取图片的高度
        /// </summary>
        /// <param name="row1"></param>
        /// <param name="row2"></param>
        /// <param name="dy1"></param>
        /// <param name="dy2"></param>
        /// <returns></returns>
        public int GetPictureHeight(int row1, int row2, int dy1, int dy2)
        {
            // Adds the part of the first row below dy1, every full row in between, and dy2 into
            // the last row, so dy1 and dy2 must be in the same unit as GetRowHeightInEMU. Example:
            // row1=2, row2=4, rows 2 and 3 each 300000 high, dy1=100000 and dy2=50000 give
            // 200000+300000+50000=550000.
            int h = 0;
            if (row1 == row2)
            {
                // Within a single row the height is just the offset difference, with no row
                // lookup.
                return dy2 - dy1;
            }
            h += (int)this.Sheet.GetRowHeightInEMU(row1) - dy1;
            for (int i = row1 + 1; i < row2; i++)
            {
                h += (int)this.Sheet.GetRowHeightInEMU(i);
            }
            h += dy2;
            return h;
        }


    }

    /// <summary>
    /// 图片样式
    /// </summary>
    public class PictureStyle
    {
        /// <summary>
        /// 填充的颜色
        /// </summary>
        public int FillColor { get; set; }
        /// <summary>
        /// 是否填充的颜色
        /// </summary>
        public bool IsNoFill { get; set; }
        /// <summary>
        /// 线条的样式
        /// </summary>
        public NPOI.SS.UserModel.LineStyle LineStyle { get; set; }

        /// <summary>
        /// 线条样式的颜色
        /// </summary>
        public int LineStyleColor { get; set; }

        /// <summary>
        /// 线条的宽度
        /// </summary>
        public double LineWidth { get; set; }
    }

    public class TwoCellTextBox : XSSFTextBoxInfo
    {
        /// <summary>
        /// 获取真实的Anchor
        /// </summary>
        public NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TwoCellAnchor ActualAnchor { get; set; }


        /// <summary>
        /// Unlike a one-cell box, both corners are stored, so all four bounds are read and set
        /// independently on the from and to markers.
        /// </summary>
        public TwoCellTextBox(NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TwoCellAnchor anchor)
            : base(anchor)
        {
            this.ActualAnchor = anchor;
        }

        public override int FirstCol
        {
            get { return this.ActualAnchor.from.col; }
            set { this.ActualAnchor.from.col = value; }
        }

        public override int LastCol
        {
            get { return this.ActualAnchor.to.col; }
            set { this.ActualAnchor.to.col = value; }
        }

        public override int FirstRow
        {
            get { return this.ActualAnchor.from.row; }
            set { this.ActualAnchor.from.row = value; }
        }

        public override int LastRow
        {
            get { return this.ActualAnchor.to.row; }
            set { this.ActualAnchor.to.row = value; }
        }

        public override TextBoxInfo CreateCopy()
        {
            // As with the one-cell box, the copy is detached from this box's anchor.
            return new TwoCellTextBox(CreateBaseAnchorCopy() as NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TwoCellAnchor);
        }
    }
}
