/*
 * Fills the sample order template with bill data and checks which entry rows reach the output
 * sheet. An entry filter both drops rows and reorders them. A map of selected entity ids keeps
 * only the listed rows, both through the utilities and when the server data provider loads values
 * directly. A filter with bad syntax fails with a message that names the sheet and the template.
 * Loading with splitByDataSize must give the same texts as one request. Each test builds its own
 * SampleHost, so bills and templates are not shared between tests.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Jobs 8 and 9: entry filters, sorting, selected rows, and split loading.</summary>
    public class DataTests
    {
        /// <summary>
        /// Skips every text up to and including the "Price" caption, then keeps every fourth text
        /// from offset 1. That offset is the Material column of the Seq, Material, Qty, Price entry
        /// rows. For example, "1","Bolt","2","1.5","2","Nut",… yields Bolt, Nut.
        /// </summary>
        private static List<string> Materials(byte[] bytes, string sheet) =>
            SampleHost.Texts(SampleHost.Read(bytes).GetSheet(sheet)).SkipWhile(t => t != "Price").Skip(1)
                .Where((t, i) => i % 4 == 1).ToList();

        [Fact]
        public void EntryFilter_KeepsAndOrdersTheRowsItSelects()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 2, 1.5m), ("Nut", 3, 0.25m), ("Gear", 9, 12m), ("Pin", 1, 0.1m));
            // Qty >= 2 drops Pin (qty 1), and ordering by price descending turns Bolt 1.5, Nut
            // 0.25, Gear 12 into Gear, Bolt, Nut.
            host.Template("T1", SampleHost.Filter("FEntity : ${FEntity.FQty} >= 2 order by ${FEntity.FPrice} desc"));

            // The last dictionary maps each template id to the comma-separated primary keys of the
            // bills to fill; here only bill 1.
            var bytes = ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates("T1"),
                new Dictionary<string, object>(), new Dictionary<string, string> { { "T1", "1" } }, false);

            Assert.Equal(new[] { "Gear", "Bolt", "Nut" }, Materials(bytes, "SO001"));
        }

        [Fact]
        public void SelectedEntityIds_KeepOnlyThoseRows()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 2, 1.5m), ("Nut", 3, 0.25m), ("Gear", 9, 12m));
            host.Template();

            var bytes = ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates("T1"),
                new Dictionary<string, object>(), new Dictionary<string, string> { { "T1", "1" } }, false,
                new Dictionary<string, List<string>> { { "FEntity", new List<string> { "101", "103" } } });

            // Entry ids 101 and 103 are the first and third rows, so Nut (102) is left out.
            Assert.Equal(new[] { "Bolt", "Gear" }, Materials(bytes, "SO001"));
            // The server's data load takes selected rows without any entry filter list.
            var fields = Kingdee.BOS.ExcelPrint.Core.Export.Template.FieldCellInfo.Parse("${FEntity.FMaterial}");
            // The fields go in as a serialized stream, the bill keys as an object array, and the
            // result comes back serialized, so it is turned back into a list below.
            var loaded = new Kingdee.BOS.ExcelPrint.Core.Export.DataProvider.DataProviderOnServer(host.Ctx, SampleHost.FormId).LoadCellValueInfos(
                Kingdee.BOS.Util.ObjectUtils.GetObjectSream(fields), new object[] { "1" }, false,
                selectedEntityIds: new Dictionary<string, List<string>> { { "FEntity", new List<string> { "102" } } });
            var bill = ((List<Kingdee.BOS.ExcelPrint.Core.Export.DataHandler.BillEntryValueInfo>)Kingdee.BOS.Util.ObjectUtils.GetObject(loaded)).Single();
            Assert.Equal("Nut", bill.GetEntry("FEntity").Single().GetCellValueInfo(fields[0]).Value);
        }

        [Fact]
        public void FaultyEntryFilter_NamesTheEntryFiltersSheetAndTemplate()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 2, 1.5m));
            // ">>>" is not a valid comparison, so filling must throw; any exception type is
            // accepted and only its message is checked.
            host.Template("T1", SampleHost.Filter("FEntity : ${FEntity.FQty} >>> 2"));

            var ex = Assert.ThrowsAny<System.Exception>(() => ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId,
                host.Templates("T1"), new Dictionary<string, object>(), new Dictionary<string, string> { { "T1", "1" } }, false));

            Assert.Contains("EntryFilters", ex.Message);
            Assert.Contains("T1", ex.Message);
        }

        [Fact]
        public void SplitLoading_GivesTheSameWorkbookAsOneRequest()
        {
            var host = new SampleHost();
            for (int i = 1; i <= 3; i++)
            {
                // Three bills with twelve entry rows each; row n has material "Material n", qty n
                // and price n * 1.25.
                host.AddBill(i, "SO00" + i, "Customer " + i, Enumerable.Range(1, 12).Select(n => ("Material " + n, n, n * 1.25m)).ToArray());
            }
            host.Template();
            var pks = new Dictionary<string, string> { { "T1", "1,2,3" } };

            var whole = ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates("T1"), new Dictionary<string, object>(), pks, false);
            var split = ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates("T1"),
                new Dictionary<string, object> { { "splitByDataSize", "1" } }, pks, false);

            // Comparing every text of both workbooks checks that splitting changes neither the
            // content nor its order.
            Assert.Equal(SampleHost.AllTexts(whole), SampleHost.AllTexts(split));
            Assert.Contains("Material 12", SampleHost.AllTexts(split));
        }
    }
}
