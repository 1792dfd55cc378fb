/*
 * Builds NPOI cell styles for generated workbooks. Each public method starts from a shared base
 * that centres text vertically and sets a font with the fixed default face, a point size and a
 * bold flag. It then adds alignment, wrapping, fill or borders for its use. Every call creates a
 * new style and a new font in the given workbook rather than reusing an existing one.
 */
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    public static class CellStyle
    {
        private const string DEFAULT_FONT_NAME = "宋体";

        private static ICellStyle CreateBaseStyle(IWorkbook wb, int fontHeightInPoints = 11, bool isBold = false)
        {
            ICellStyle cellStyle = wb.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont font = CellStyle.CreateBaseFont(wb, fontHeightInPoints, isBold);
            cellStyle.SetFont(font);
            return cellStyle;
        }

        private static IFont CreateBaseFont(IWorkbook wb, int fontHeightInPoints = 11, bool isBold = false)
        {
            IFont font = wb.CreateFont();
            font.FontName = CellStyle.DEFAULT_FONT_NAME;
            font.FontHeightInPoints = fontHeightInPoints;
            font.IsBold = isBold;
            return font;
        }

        public static ICellStyle GetInstructionStyle(IWorkbook wb)
        {
            // Instruction text uses a 10-point regular font and wraps, so long text stays inside
            // its column width.
            ICellStyle cellStyle = CellStyle.CreateBaseStyle(wb, 10, false);
            cellStyle.WrapText = true;
            cellStyle.Alignment = HorizontalAlignment.Left;
            return cellStyle;
        }

        public static ICellStyle GetDataSourceStyle(IWorkbook wb, bool isTitle)
        {
            ICellStyle cellStyle = CellStyle.CreateBaseStyle(wb, 11, isTitle);
            cellStyle.Alignment = HorizontalAlignment.Left;
            // Only title cells get a solid fill, which makes the colour index below visible; other
            // data source cells keep no fill.
            if (isTitle)
            {
                cellStyle.FillPattern = FillPattern.SolidForeground;
                cellStyle.FillForegroundColor = 55;
            }
            return cellStyle;
        }

        public static ICellStyle GetBillTemplateStyle(IWorkbook wb, bool isCaption, bool isEntry, bool isTitle = false)
        {
            // Titles use an 18-point bold font, and all other cells use 11-point regular.
            ICellStyle cellStyle = CellStyle.CreateBaseStyle(wb, isTitle ? 18 : 11, isTitle);
            // isEntry is checked first, so an entry cell passed with isTitle true still gets the
            // thin borders and centring, while its font stays 18-point bold.
            if (isEntry)
            {
                cellStyle.Alignment = HorizontalAlignment.Center;
                cellStyle.BorderTop = BorderStyle.Thin;
                cellStyle.BorderBottom = BorderStyle.Thin;
                cellStyle.BorderLeft = BorderStyle.Thin;
                cellStyle.BorderRight = BorderStyle.Thin;
            }
            else if (isTitle)
            {
                cellStyle.Alignment = HorizontalAlignment.Center;
            }
            else
            {
                cellStyle.Alignment = HorizontalAlignment.Left;
            }
            return cellStyle;
        }
    }
}
