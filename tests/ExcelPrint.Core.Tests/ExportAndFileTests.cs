/*
 * Covers exporting, one workbook per bill, and zipped output, using the two-bill sample. The
 * export test turns on the Excel-print watermark parameter and a global user watermark. It then
 * checks that exporting on the client and on the server gives the same texts as printing, and that
 * the watermark shape carries only the licence text. FillBillDataOneByOne returns pairs of bill
 * number and bytes in the order of the keys given. FillBillDataOneByOneInZip names entries by a
 * digit stamp or by a {field} pattern, adds "(1)" to a repeated name, and returns null when there
 * are no keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.ExcelPrint.Core;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Jobs 5, 6 and 7: exporting, one workbook per bill, and zips.</summary>
    public class ExportAndFileTests
    {
        /// <summary>
        /// The field is typed as a selection map so that passing null selects the overload for that
        /// parameter type; null means no rows are picked by id.
        /// </summary>
        private static readonly Dictionary<string, List<string>> NoSelection = null;
        /// <summary>
        /// Template T1 is filled with bills 1 and 2.
        /// </summary>
        private static readonly Dictionary<string, string> Pks = new Dictionary<string, string> { { "T1", "1,2" } };

        [Fact]
        public void ExportAction_GivesThePrintedCells_WithoutTheUsersWatermark()
        {
            var host = PrintTests.TwoBills();
            host.Template();
            host.Ctx.Store.SystemParameters["BOS_PlatformConfig.FExcelPrintWaterMark"] = true;
            host.Ctx.Store.GlobalWatermark = new Kingdee.BOS.Core.Objects.UserManager.GlobalWatermarkConfig { WatermarkText = "CONFIDENTIAL", Opacity = 0.3 };
            var para = new Dictionary<string, object>();

            var printed = PrintTests.Print(host, false);
            var exported = ExcelPrintUtils.FillBillDataToTemplateForExportAction(host.Ctx, SampleHost.FormId, host.Templates("T1"), para, Pks, false, NoSelection);
            // InvokeType.Server runs the same export through the server-side path; both results
            // must match the printed texts.
            var onServer = ExcelPrintUtils.FillBillDataToTemplateForExportAction(host.Ctx, SampleHost.FormId, host.Templates("T1"), para, Pks, false, InvokeType.Server);

            Assert.Equal(SampleHost.AllTexts(printed), SampleHost.AllTexts(exported));
            Assert.Equal(SampleHost.AllTexts(printed), SampleHost.AllTexts(onServer));
            // The user's watermark belongs to the preview and Excel-print actions only.
            var server = new Kingdee.BOS.ExcelPrint.Core.Export.DataProvider.DataProviderOnServer(host.Ctx, SampleHost.FormId);
            // The preview config puts the licence text before the user's text and reports Opacity
            // 70.0 for the configured 0.3.
            var preview = server.GetExcelNPWatermarkConfig(Kingdee.BOS.Core.ExcelPrint.ExcelPrintAction.Preview);
            Assert.Equal("演示版 CONFIDENTIAL", preview["WatermarkText"]);
            Assert.Equal(70.0, (double)preview["Opacity"], 3);
            Assert.Equal("演示版", server.GetExcelNPWatermarkConfig(Kingdee.BOS.Core.ExcelPrint.ExcelPrintAction.Export)["WatermarkText"]);
            foreach (var bytes in new[] { printed, exported, onServer })
            {
                // Sheet index 1 is the second bill's sheet; Single requires exactly one shape with
                // text on it, the watermark.
                var mark = SampleHost.ShapeTexts(SampleHost.Read(bytes).GetSheetAt(1)).Single();
                Assert.Contains("演示版", mark);
                Assert.DoesNotContain("CONFIDENTIAL", mark);
            }
        }

        [Fact]
        public void FillBillDataOneByOne_GivesOneWorkbookPerBillNamedByNumber()
        {
            var host = PrintTests.TwoBills();
            host.Template();

            // Keys are given as 2 then 1, and the files come back in that order; the out name is
            // the template id.
            var files = ExcelPrintUtils.FillBillDataOneByOne(host.Ctx, SampleHost.FormId, new Dictionary<string, object>(), "T1", new List<string> { "2", "1" }, out var name);

            Assert.Equal("T1", name);
            Assert.Equal(new[] { "SO002", "SO001" }, files.Select(f => f.Item1));
            // Row 3, column 1 holds the customer keyword in the generated template, so the first
            // file belongs to bill 2.
            Assert.Equal("Zenith", SampleHost.Read(files[0].Item2).GetSheetAt(0).GetRow(3).GetCell(1).StringCellValue);
        }

        /// <summary>
        /// Reads every entry of a zip into a map from entry name to bytes; each entry is copied
        /// while the archive is still open.
        /// </summary>
        private static Dictionary<string, byte[]> Unzip(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var ms = new MemoryStream())
                    {
                        e.Open().CopyTo(ms);
                        return ms.ToArray();
                    }
                });
            }
        }

        [Fact]
        public void Zip_NamesEntriesByTimestampOrByTheDynamicPattern()
        {
            var host = PrintTests.TwoBills();
            host.AddBill(3, "SO003", "Acme", ("Gear", 1, 1m));
            host.Template();
            var para = new Dictionary<string, object>();
            var pks = new Dictionary<string, string> { { "T1", "1,2,3" } };

            var plain = Unzip(ExcelPrintUtils.FillBillDataOneByOneInZip(host.Ctx, SampleHost.FormId, para, pks, NoSelection));
            Assert.Equal(3, plain.Count);
            // Each name is T1, an underscore, 14 digits, 0000, then the bill's key, an underscore
            // and its number, such as T1_…00001_SO001.xlsx; Zip pairs the names with the expected
            // tails in entry order.
            Assert.All(plain.Keys.Zip(new[] { "1_SO001", "2_SO002", "3_SO003" }, Tuple.Create),
                p => Assert.Matches(@"^T1_\d{14}0000" + p.Item2 + @"\.xlsx$", p.Item1));

            var named = Unzip(ExcelPrintUtils.FillBillDataOneByOneInZip(host.Ctx, SampleHost.FormId, para, pks, "{FCustId}-{FBillNo}"));
            // Each {field} in the pattern is replaced by that bill's value, so bill 2 becomes
            // Zenith-SO002.xlsx.
            Assert.Equal(new[] { "Acme-SO001.xlsx", "Zenith-SO002.xlsx", "Acme-SO003.xlsx" }, named.Keys);
            Assert.Equal("SO002", SampleHost.Read(named["Zenith-SO002.xlsx"]).GetSheetAt(0).GetRow(2).GetCell(1).StringCellValue);

            var same = Unzip(ExcelPrintUtils.FillBillDataOneByOneInZip(host.Ctx, SampleHost.FormId, para, pks, "{FCustId}"));
            // Bills 1 and 3 have the same customer, Acme, so the later one gets the suffix (1).
            Assert.Equal(new[] { "Acme.xlsx", "Zenith.xlsx", "Acme(1).xlsx" }, same.Keys);

            // An empty key map yields null rather than an empty zip.
            Assert.Null(ExcelPrintUtils.FillBillDataOneByOneInZip(host.Ctx, SampleHost.FormId, para, new Dictionary<string, string>(), "{FBillNo}"));
        }
    }
}
