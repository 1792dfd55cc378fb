/*
 * Checks that report and dynamic-form printing fill a template from an object in the host's cache
 * rather than from stored bills. Report registers form metadata and template R1, generated by
 * CreateTemplate from that metadata. PrintCached puts a DataSet, a MoveReportView or a
 * DynamicObject into the area cache under a fresh key and passes that key as R1's primary key. The
 * last test builds its template from a SQL data source instead of fields and inspects the keywords
 * on the template's DataSource sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.ExcelPrint.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Xunit;
using static ExcelPrint.Core.Tests.SampleHost;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 10: reports and dynamic forms fill from what the host cached.</summary>
    public class ReportTests
    {
        private const string ReportId = "RPT_Sales";

        /// <summary>A report form with a head title and a list of items, its template registered as R1.</summary>
        private static FormMetadata Report(SampleHost host, int modelType = 900, Form form = null, int subType = 0)
        {
            // A supplied form, such as a SysReportForm, replaces the default one. In that case no
            // fields are added below, so the template's fields come from the form itself.
            var info = new BusinessInfo(form ?? new Form { Id = ReportId });
            info.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue("Report head") });
            info.Add(new EntryEntity { Key = "FList", Name = new LocaleValue("List") });
            if (form == null)
            {
                info.Add(new Field("FTitle") { EntityKey = "FBillHead", Name = new LocaleValue("Title") });
                info.Add(new Field("FItem") { EntityKey = "FList", Name = new LocaleValue("Item") });
                info.Add(new DecimalField("FQty") { EntityKey = "FList", Name = new LocaleValue("Qty") });
            }
            // modelType defaults to 900. The dynamic-form test passes 500 and the SQL report
            // passes 200 with sub-type 903.
            var meta = new FormMetadata { Id = info.GetForm().Id, Name = new LocaleValue("Sales report"), BusinessInfo = info, ModelTypeId = modelType, ModelTypeSubId = subType };
            foreach (var f in info.GetFieldList())
            {
                // Every field gets an appearance in container "P" with Visible = 3. This is what
                // puts the field captions on the template.
                meta.LayoutInfo.Add(new FieldAppearance(f.Key) { EntityKey = f.EntityKey, Caption = f.Name, Visible = 3, Container = "P" });
            }
            host.Ctx.Store.AddForm(meta);
            // The template is generated only after the layout is complete, so that it includes the
            // fields. It is stored in the same (file name, bytes) shape that SampleHost.Template
            // uses.
            host.Ctx.Store.Templates["R1"] = Tuple.Create("R1.xlsx", ExcelPrintUtils.CreateTemplate(host.Ctx, meta));
            return meta;
        }

        private static byte[] PrintCached(SampleHost host, string formId, object cached, Dictionary<string, object> para = null)
        {
            // Each call gets a new GUID key, so one print never reads an object cached by an
            // earlier call.
            var key = Guid.NewGuid().ToString("N");
            // A null object is not cached, which leaves the key pointing at nothing; the
            // missing-object test relies on this.
            if (cached != null) CacheUtil.SetCache(host.Ctx.GetAreaCacheKey(), "ExcelPrint", key, cached);
            return ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, formId, host.Templates("R1"), para ?? new Dictionary<string, object>(),
                new Dictionary<string, string> { { "R1", key } }, false);
        }

        /// <summary>
        /// The table is named after the entry key "FList" and its columns after the field keys,
        /// which is how a DataSet table is matched to the template.
        /// </summary>
        private static DataTable Items(params (string item, decimal qty)[] rows)
        {
            var table = new DataTable("FList");
            table.Columns.Add("FItem");
            table.Columns.Add("FQty", typeof(decimal));
            foreach (var row in rows) table.Rows.Add(row.item, row.qty);
            return table;
        }

        /// <summary>
        /// Texts reads numeric cells through NumericCellValue, so a filled quantity of 3m reads as
        /// "3".
        /// </summary>
        private static string[] Cells(byte[] bytes, int sheet) => Texts(Read(bytes).GetSheetAt(sheet)).ToArray();

        [Fact]
        public void DataSetReport_FillsHeadAndListTables()
        {
            var host = new SampleHost();
            Report(host);
            var ds = new DataSet();
            var head = ds.Tables.Add("FBillHead");
            head.Columns.Add("FTitle");
            head.Rows.Add("December");
            ds.Tables.Add(Items(("Bolt", 3m), ("Nut", 5m)));

            var bytes = PrintCached(host, ReportId, ds);

            // Expected order: the form name, the head caption with a colon, its value, the list
            // captions, then each row's item and quantity.
            Assert.Equal(new[] { "Sales report", "Title:", "December", "Item", "Qty", "Bolt", "3", "Nut", "5" }, Cells(bytes, 0));
        }

        [Fact]
        public void LineBreaks_WrapOnlyTheirOwnCell()
        {
            var host = new SampleHost();
            Report(host);
            var ds = new DataSet();
            ds.Tables.Add(Items(("Bolt\nM8", 3m), ("Nut", 5m)));

            var sheet = Read(PrintCached(host, ReportId, ds)).GetSheetAt(0);

            // Scans every non-null row for the first cell whose text matches exactly.
            NPOI.SS.UserModel.ICell Find(string text) => Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow)
                .Where(r => r != null).SelectMany(r => r.Cells).First(c => c.ToString() == text);
            // Only the cell containing a line break gets WrapText; the other row of the same
            // column does not.
            Assert.True(Find("Bolt\nM8").CellStyle.WrapText);
            Assert.False(Find("Nut").CellStyle.WrapText);
        }

        [Fact]
        public void PagedReportView_GivesASheetPerPage_AlsoWhenFetchedInBatches()
        {
            var host = new SampleHost();
            Report(host);
            // Three pages: Gear; then Pin and Cap; then Nail. A fresh view is built for each
            // print.
            MoveReportView View() => new MoveReportView(host.Ctx, new ReportTitles { new ReportTitle { TitleKey = "FTitle", TitleValue = "Paged" } },
                Items(("Gear", 1m)), Items(("Pin", 9m), ("Cap", 2m)), Items(("Nail", 4m)));

            var whole = PrintCached(host, ReportId, View());
            // Asks for all pages fetched two at a time. The output must match the single-fetch
            // print text for text.
            var batched = PrintCached(host, ReportId, View(), new Dictionary<string, object> { { "IsExcelMoveReportAllPage", true }, { "MoveReportEachCount", 2 } });

            Assert.Equal(3, Read(whole).NumberOfSheets);
            // Sheet 1 is the second page, carrying the head title "Paged" and the two rows Pin 9
            // and Cap 2.
            Assert.Equal(new[] { "Sales report", "Title:", "Paged", "Item", "Qty", "Pin", "9", "Cap", "2" }, Cells(whole, 1));
            Assert.Equal(AllTexts(whole), AllTexts(batched));
            // A page that fails to load prints as an empty page.
            var failed = PrintCached(host, ReportId, new MoveReportView(host.Ctx, new ReportTitles(), Items(("Gear", 1m)), null));
            Assert.Equal(new[] { "Sales report", "Title:", "Item", "Qty" }, Cells(failed, 1));
        }

        [Fact]
        public void DynamicForm_PrintsItsCachedObject_AndAMissingOneFails()
        {
            var host = new SampleHost();
            // Model type 500 makes the cached object a DynamicObject built from the form's own
            // dynamic type.
            var meta = Report(host, 500);
            var data = new DynamicObject(meta.BusinessInfo.GetDynamicObjectType());
            data["Id"] = 1;
            data["FTitle"] = "Live form";
            foreach (var (item, qty) in new[] { ("Cog", 6m) })
            {
                var row = new DynamicObject(meta.BusinessInfo.GetEntity("FList").DynamicObjectType);
                row["Id"] = 1;
                row["FItem"] = item;
                row["FQty"] = qty;
                ((DynamicObjectCollection)data["FList"]).Add(row);
            }

            // The single "Cog" row with quantity 6 appears after the head value "Live form".
            Assert.Equal(new[] { "Sales report", "Title:", "Live form", "Item", "Qty", "Cog", "6" }, Cells(PrintCached(host, ReportId, data), 0));
            // Nothing is cached under the key, so printing throws, and the test requires the
            // message to contain the data-fetch failure text.
            var ex = Assert.ThrowsAny<Exception>(() => PrintCached(host, ReportId, null));
            Assert.Contains("获取数据失败", ex.Message);
        }

        [Fact]
        public void SqlReportTemplate_TakesItsFieldsFromTheDataSource()
        {
            var host = new SampleHost();
            // The form's fields come from its SQL data source: FAmount becomes a list field, and
            // keywords are read from the keyword list.
            var form = new SysReportForm { Id = "RPT_Sql", SQLDataSource = new SQLDataSource() };
            form.SQLDataSource.FieldList.Add(new SQLDataSourceFieldItem(new SQLDataSourceField("FAmount", new LocaleValue("Amount"))));
            form.SQLDataSource.KeyWordList.Add(new RptKeyWordField("@FYear@", new LocaleValue("Year")));
            // This keyword starts with "@" but ends with "#". The assertions below require it to
            // leave no trace on the template.
            form.SQLDataSource.KeyWordList.Add(new RptKeyWordField("@Mixed#", new LocaleValue("Not a keyword")));

            Report(host, 200, form, 903);

            // The DataSource sheet lists placeholders in the form ${entity.field}. "@FYear@"
            // becomes the head placeholder ${FBillHead.FYear}.
            var keywords = Texts(Read(host.Ctx.Store.Templates["R1"].Item2).GetSheet("DataSource"));
            Assert.Contains("${FBillHead.FYear}", keywords);
            Assert.Contains("${FList.FAmount}", keywords);
            Assert.DoesNotContain(keywords, k => k.Contains("Mixed"));
        }
    }
}
