/*
 * Checks the NPOIExtend workbook helpers that printing relies on. They cover copying cells with
 * their formulas and conditional formats, evaluating formulas, reading column ranges and sheet
 * widths, and replacing cross-sheet references with values. They also cover saving, reloading and
 * cloning workbooks, removing pictures from an .xls sheet, and repairing element order in the
 * sheet XML. Each test builds a workbook in memory and checks one helper's result.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>The workbook rules that printing rests on: copied formulas, formula values, sheets, pictures and repairs.</summary>
    public class WorkbookHelperTests
    {
        [Fact]
        public void CopiedCells_ShiftEachFormulaReferenceOnce_AndTakeEveryConditionalFormat()
        {
            var sheet = new XSSFWorkbook().CreateSheet("S");
            var source = sheet.CreateRow(2).CreateCell(0);
            source.SetCellFormula("B1+B10");
            var formats = sheet.SheetConditionalFormatting;
            var rule = formats.CreateConditionalFormattingRule(ComparisonOperator.GreaterThan, "0");
            formats.AddConditionalFormatting(new[] { CellRangeAddress.ValueOf("A3") }, rule);
            // Two formattings cover A3: one on A3 alone and one on A1:A3. The copy must extend
            // both of them to A4.
            formats.AddConditionalFormatting(new[] { CellRangeAddress.ValueOf("A1:A3") }, rule);
            var target = sheet.CreateRow(3).CreateCell(0);

            // Copies one row down. B1+B10 must become B2+B11, so each reference moves exactly
            // once.
            target.Copy(source, 1);

            Assert.Equal("B2+B11", target.CellFormula);
            // Counts the formattings whose ranges include row 3, column 0, which is A4.
            Assert.Equal(2, Enumerable.Range(0, formats.NumConditionalFormattings)
                .Count(i => formats.GetConditionalFormattingAt(i).GetFormattingRanges().Any(r => r.IsInRange(3, 0))));
        }

        [Fact]
        public void Formulas_KeepAQuotedAmpersand_AndSumsEvaluateOtherFormulas()
        {
            var row = new XSSFWorkbook().CreateSheet("S").CreateRow(0);
            row.CreateCell(0).SetCellValue(2);
            row.CreateCell(1).SetCellValue(3);
            row.CreateCell(2).SetCellFormula("A1*B1");
            var text = row.CreateCell(3);
            text.SetCellFormula("\"a&\"&\"b\"");
            var total = row.CreateCell(4);
            // A1 = 2 and B1 = 3, so C1 = A1*B1 = 6 and SUM(A1:C1) = 11. The SUM can only reach 11
            // if the C1 formula is evaluated too.
            total.SetCellFormula("\"Total \"&SUM(A1:C1)");

            text.ProcessFormula();
            total.ProcessFormula();

            // The "&" inside the quoted string is text, not an operator, so the result is "a&b".
            Assert.Equal("a&b", text.StringCellValue);
            Assert.Equal("Total 11", total.StringCellValue);
        }

        [Fact]
        public void Sheets_ReadTwoLetterColumnsOtherSheetsAndTheWidestRow()
        {
            var wb = new XSSFWorkbook();
            var sheet = (XSSFSheet)wb.CreateSheet("S");
            wb.CreateSheet("Other").CreateRow(0).CreateCell(0).SetCellValue("from other");
            var first = sheet.CreateRow(0);
            first.CreateCell(0).SetCellValue("here");
            first.CreateCell(27).SetCellValue(1);
            first.CreateCell(28).SetCellValue(2);
            var second = sheet.CreateRow(1);
            second.CreateCell(0).SetCellFormula("Other!A1");
            second.CreateCell(40);

            // AB:AC are columns 27 and 28, which hold the values 1 and 2.
            Assert.Equal(new double[] { 1, 2 }, sheet.GetRangCells("AB:AC").Select(c => c.NumericCellValue));
            // Row 0's last cell is at index 28, giving 29 columns. The blank cell at index 40 on
            // row 1 does not widen the expected area. The expected width takes each column as wide
            // as column 0, compared to 3 decimal places.
            Assert.Equal(29 * sheet.GetColumnWidthInPixel(0), sheet.GetPrintAreaInPixel().Item1, 3);
            // The Other!A1 formula is replaced by the value it refers to.
            sheet.ReplaceEqualCells();
            Assert.Equal("from other", second.GetCell(0).StringCellValue);
            // A null row yields a height of 20 pixels.
            Assert.Equal(20, ((IRow)null).GetRowHeightPixels());
        }

        [Fact]
        public void Workbooks_SaveOverALargerFile_AndKeepASheetClonedOntoItself()
        {
            var path = Path.GetTempFileName();
            // The file starts at 200000 bytes, more than the saved workbook. The length check then
            // shows that saving truncates the leftover bytes.
            File.WriteAllBytes(path, new byte[200000]);
            var wb = new XSSFWorkbook();
            wb.CreateSheet("S").CreateRow(0).CreateCell(0).SetCellValue("kept");

            // Cloning "S" with an empty name must leave sheet S and its "kept" cell intact after a
            // save and reload.
            wb.CloneSheet("S", "");
            wb.SaveToFile(path);

            Assert.Equal(wb.SaveToBuffer().Length, new FileInfo(path).Length);
            Assert.Equal("kept", WorkbookExtend.LoadWorkbook(path).GetSheet("S").GetRow(0).GetCell(0).StringCellValue);
            File.Delete(path);
        }

        [Fact]
        public void RemovePictures_RemovesAdjacentPicturesOfAnXlsSheet()
        {
            var wb = new HSSFWorkbook();
            var sheet = wb.CreateSheet("S");
            var patriarch = (HSSFPatriarch)sheet.CreateDrawingPatriarch();
            var picture = wb.AddPicture(new byte[] { 137, 80, 78, 71 }, PictureType.PNG);
            patriarch.CreatePicture(new HSSFClientAnchor(0, 0, 0, 0, 0, 0, 1, 1), picture);
            // The two pictures are anchored side by side, in columns 0–1 and 1–2, and both must be
            // removed.
            patriarch.CreatePicture(new HSSFClientAnchor(0, 0, 0, 0, 1, 0, 2, 1), picture);

            sheet.RemovePictures();

            Assert.Empty(patriarch.Children);
        }

        [Fact]
        public void Repair_PutsTheHeaderDrawingBeforeTheTableParts()
        {
            var wb = new XSSFWorkbook();
            var sheet = (XSSFSheet)wb.CreateSheet("S");
            // A cell comment gives the sheet a legacy drawing, and the table below adds table
            // parts, so the saved XML contains both elements.
            var comment = sheet.CreateDrawingPatriarch().CreateCellComment(new XSSFClientAnchor(0, 0, 0, 0, 1, 1, 3, 4));
            comment.String = new XSSFRichTextString("note");
            sheet.CreateRow(0).CreateCell(0).CellComment = comment;
            sheet.CreateTable().GetCTTable().@ref = "A1:B2";

            var bytes = WorkbookExtend.RepairAndSaveToBuffer(wb);

            string xml;
            using (var zip = new ZipArchive(new MemoryStream(bytes)))
            {
                xml = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
            }
            // The header drawing element must be present (index ≥ 0) and must come before the
            // table parts.
            Assert.InRange(xml.IndexOf("<legacyDrawingHF"), 0, xml.IndexOf("<tableParts"));
        }
    }
}
