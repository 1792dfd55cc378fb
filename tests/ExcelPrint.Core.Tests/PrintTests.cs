/*
 * Checks that bills print into one workbook, either as one sheet per bill or as a single merged
 * sheet. Each test builds a host with bills and registers a template that CreateTemplate
 * generates. It then calls FillBillDataToTemplate through Print and reads the returned bytes back
 * with NPOI to check fixed cell positions. The expected rows and columns follow from the template
 * layout, so a change to that layout moves these assertions.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 4: printing bills into one workbook, and the rules the printing rests on.</summary>
    public class PrintTests
    {
        /// <summary>
        /// Bill 1 has two entry lines and bill 2 has one, so entry rows run 6–7 in the first sheet
        /// and row 6 in the second.
        /// </summary>
        internal static SampleHost TwoBills()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 2, 1.5m), ("Nut", 3, 0.25m));
            host.AddBill(2, "SO002", "Zenith", ("Gear", 1, 10m));
            return host;
        }

        /// <summary>
        /// Wraps FillBillDataToTemplate so that every template id is paired with the primary-key
        /// list "1,2", which means each template prints both bills from TwoBills.
        /// </summary>
        internal static byte[] Print(SampleHost host, bool merged, Dictionary<string, object> para = null, params string[] templateIds)
        {
            // When no id is given, the template falls back to "T1", which is the id Template()
            // registers by default.
            if (templateIds.Length == 0) templateIds = new[] { "T1" };
            var pks = templateIds.ToDictionary(t => t, t => "1,2");
            return ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates(templateIds),
                para ?? new Dictionary<string, object>(), pks, merged);
        }

        [Fact]
        public void FillBillDataToTemplate_FillsHeadAndEntryOfEachBill()
        {
            var host = TwoBills();
            host.Template();

            // Sheets are named after each bill's number and come out in key order, so "1,2" gives
            // "SO001" then "SO002".
            var wb = SampleHost.Read(Print(host, false));

            Assert.Equal(new[] { "SO001", "SO002" }, Enumerable.Range(0, wb.NumberOfSheets).Select(i => wb.GetSheetName(i)));
            var first = wb.GetSheet("SO001");
            // The head fields land in column 1: the bill number in row 2 and the customer's
            // display name in row 3. The entry lines start in row 6.
            Assert.Equal("SO001", first.GetRow(2).GetCell(1).StringCellValue);
            Assert.Equal("Acme", first.GetRow(3).GetCell(1).StringCellValue);
            Assert.Equal(new[] { "Bolt", "Nut" }, new[] { first.GetRow(6), first.GetRow(7) }.Select(r => r.GetCell(1).StringCellValue));
            // Row 7 is Nut, the second line of SO001, and its quantity of 3 sits in column 2.
            Assert.Equal(3, first.GetRow(7).GetCell(2).NumericCellValue);
            Assert.Equal("Gear", wb.GetSheet("SO002").GetRow(6).GetCell(1).StringCellValue);
        }

        [Fact]
        public void MergedPrinting_PutsAllBillsEntryRowsInOneSheet()
        {
            var host = TwoBills();
            host.Template();

            var wb = SampleHost.Read(Print(host, true));

            Assert.Equal(1, wb.NumberOfSheets);
            var sheet = wb.GetSheetAt(0);
            // The head is the latest bill's; its rows come first.
            Assert.Equal("SO002", sheet.GetRow(2).GetCell(1).StringCellValue);
            // The latest bill's lines come first, so the entry rows are Gear from SO002, then Bolt
            // and Nut from SO001.
            Assert.Equal(new[] { "Gear", "Bolt", "Nut" }, Enumerable.Range(6, 3).Select(r => sheet.GetRow(r).GetCell(1).StringCellValue));
        }

        [Fact]
        public void MergedPrinting_WithoutBillNumbers_KeepsTheTemplateOfTheLatestKey()
        {
            var host = new SampleHost();
            // With no bill-number field, sheet names cannot come from bill numbers. This test
            // looks only at which template survives the merge.
            host.Order.BusinessInfo.BillNoFieldKey = null;
            host.AddBill(9, "SO009", "Acme", ("Bolt", 1, 1m));
            host.AddBill(10, "SO010", "Zenith", ("Gear", 1, 1m));
            host.Template("T1");
            // T2 differs from T1 only by this marker in row 0, column 5, so the marker shows which
            // template the output was built from.
            host.Template("T2", wb => SampleHost.Set(wb.GetSheet("Template"), 0, 5, "second template"));

            // Each template gets its own key ("9" and "10"). In merged mode the template tied to
            // the last key, T2, is the one kept.
            var bytes = ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates("T1", "T2"),
                new Dictionary<string, object>(), new Dictionary<string, string> { { "T1", "9" }, { "T2", "10" } }, true);

            Assert.Contains("second template", SampleHost.AllTexts(bytes));
        }
    }
}
