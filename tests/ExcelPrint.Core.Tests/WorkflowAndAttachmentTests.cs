/*
 * These tests print sample bills through a test host and check the workflow, status watermark and
 * attachment keywords in the printed workbook. Each test starts from PrintTests.TwoBills and seeds
 * the host's in-memory store with approval lines, discussions, workflow nodes, status values or
 * attachment bills. It then fills template cells with keywords, prints, reads the result back with
 * NPOI, and asserts on the sheets named after the bills.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using NPOI.XSSF.UserModel;
using Xunit;
using static ExcelPrint.Core.Tests.SampleHost;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 14: approval records, opinions, workflow nodes, status watermarks and attachments.</summary>
    public class WorkflowAndAttachmentTests
    {
        /// <summary>
        /// Builds a DataTable from column names and positional rows, so each row array must match
        /// the columns in order and count.
        /// </summary>
        private static DataTable Table(string[] columns, params object[][] rows)
        {
            var table = new DataTable();
            // Columns ending in "Time", such as "ac_approve_FCompletedTime", get DateTime type to
            // hold the DateTime values given in rows; all others are strings.
            foreach (var c in columns) table.Columns.Add(c, c.EndsWith("Time") ? typeof(DateTime) : typeof(string));
            foreach (var r in rows) table.Rows.Add(r);
            return table;
        }

        [Fact]
        public void WorkflowKeywords_FillFromTheApprovalRecordsAndNodes()
        {
            var host = PrintTests.TwoBills();
            var approve = new[] { "ac_approve_FActivityName", "ac_approve_FReceiverName", "ac_approve_FCompletedTime" };
            // Bill "1" gets three approval lines completed on 1, 2 and 3 December; only Ann's line
            // falls on the first.
            host.Ctx.Store.ApproveLines["1"] = Table(approve,
                new object[] { "Check", "Ann", new DateTime(2026, 12, 1) }, new object[] { "Check", "Bob", new DateTime(2026, 12, 2) },
                new object[] { "Sign", "Cy", new DateTime(2026, 12, 3) });
            host.Ctx.Store.Discussions["1"] = Table(new[] { "ac_FCreatorName", "ac_FContent" }, new object[] { "Dee", "Looks fine" });
            // Rows are keyed by NodeKey, so "${WorkflowNode.Sign...}" should resolve to Cy and
            // "Check" to Bob, which the cell assertions check.
            host.Ctx.Store.WorkflowNodes["1"] = Table(new[] { "NodeKey", "FReceiverName" }, new object[] { "Sign", "Cy" }, new object[] { "Check", "Bob" });
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 1, 0, "${WorkflowNode.Sign.FReceiverName}");
                Set(t, 1, 1, "${WorkflowNode.Check.FReceiverName}");
                Set(t, 9, 0, "${ApproveLine.ac_approve_FActivityName}");
                Set(t, 9, 1, "${ApproveLine.ac_approve_FReceiverName}");
                Set(t, 11, 0, "${WorkflowDiscuss.ac_FContent}");
                // The filter keeps approval lines completed after 2026-12-01, which drops Ann's
                // line and leaves Bob and Cy.
                Filter("ApproveLine: ${ApproveLine.ac_approve_FCompletedTime} > '2026-12-01' ; Node-LastApproveRecord")(wb);
            });

            // The printed sheet for the first bill is named after its bill number, SO001.
            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            var texts = Texts(sheet);
            Assert.Equal("Cy", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("Bob", sheet.GetRow(1).GetCell(1).StringCellValue);
            // The approval rows are located relative to the "Nut" text: skip it and the next two
            // texts, then expect the two remaining lines as activity and receiver pairs in date
            // order.
            Assert.Equal(new[] { "Check", "Bob", "Sign", "Cy" }, texts.SkipWhile(t => t != "Nut").Skip(3).Take(4));
            Assert.DoesNotContain("Ann", texts);
            Assert.Contains("Looks fine", texts);
        }

        [Fact]
        public void StatusWatermark_ShowsTheImageOfTheBillsStatus()
        {
            var host = PrintTests.TwoBills();
            var status = new ComboField("FStatus") { EntityKey = "FBillHead", Name = new LocaleValue("Status") };
            host.Order.BusinessInfo.Add(status);
            var mark = new WaterMarkAppearance("FStamp", "FStatus") { Caption = new LocaleValue("Stamp") };
            // Only status value "C" maps to the image key "Approved"; other statuses have no
            // watermark entry.
            mark.WaterMarks.Add(new StatusWaterMark { StatusValue = "C", ImageKey = "Approved" });
            host.Order.LayoutInfo.Add(mark);
            var folder = PathUtils.GetPhysicalPath("images\\biz\\default\\Common");
            Directory.CreateDirectory(folder);
            // The image file name joins the image key with the suffix _2052, in the common images
            // folder the print looks in.
            using (var bitmap = new Bitmap(6, 6)) bitmap.Save(Path.Combine(folder, "Approved_2052.png"), System.Drawing.Imaging.ImageFormat.Png);
            // Bill 1 gets the mapped status "C" and bill 2 the unmapped "A".
            foreach (var (id, value) in new[] { (1L, "C"), (2L, "A") })
            {
                var old = host.Ctx.Store.Bills[FormId].Single(b => (long)b["Id"] == id);
                // Each bill is reprojected onto the type rebuilt after FStatus was added, and then
                // written back at its old index so bill order stays the same.
                var bill = old.ProjectTo(host.Order.BusinessInfo.GetDynamicObjectType(true));
                bill["FStatus"] = value;
                host.Ctx.Store.Bills[FormId][host.Ctx.Store.Bills[FormId].IndexOf(old)] = bill;
            }
            host.Template("T1", wb => Set(wb.GetSheet("Template"), 1, 0, "${WaterMark.FStamp}"));

            var wbOut = Read(PrintTests.Print(host, false, null));

            // Counts the pictures on a sheet's drawing layer, which is where the watermark image
            // is expected.
            int Pictures(string sheet) => ((XSSFSheet)wbOut.GetSheet(sheet)).GetDrawingPatriarch().GetShapes().OfType<XSSFPicture>().Count();
            Assert.Equal(1, Pictures("SO001"));
            Assert.Equal(0, Pictures("SO002"));
        }

        [Fact]
        public void AttachmentKeywords_ListTheBillsAndRowsAttachments()
        {
            var host = PrintTests.TwoBills();
            var info = new BusinessInfo(new Form { Id = "BOS_Attachment" });
            info.Add(new HeadEntity { Key = "FBillHead", Name = new LocaleValue("Attachment") });
            foreach (var key in new[] { "FBillType", "FInterID", "FEntryKey", "FEntryInterID", "FFileName" })
            {
                info.Add(new Field(key) { EntityKey = "FBillHead", Name = new LocaleValue(key) });
            }
            info.Add(new DateTimeField("FCreateTime") { EntityKey = "FBillHead", Name = new LocaleValue("Created") });
            // The attachment form must be registered before AddBill can store rows under
            // "BOS_Attachment".
            host.Ctx.Store.AddForm(new FormMetadata { Id = "BOS_Attachment", Name = new LocaleValue("Attachment"), BusinessInfo = info, ModelTypeId = 400 });
            // The counter gives each attachment a distinct Id.
            var n = 0;
            void Attach(string bill, string entryKey, string entryId, string file, int day)
            {
                var a = new DynamicObject(info.GetDynamicObjectType());
                a["Id"] = ++n;
                a["FBillType"] = FormId;
                a["FInterID"] = bill;
                a["FEntryKey"] = entryKey;
                a["FEntryInterID"] = entryId;
                a["FFileName"] = file;
                a["FCreateTime"] = new DateTime(2026, 12, day);
                host.Ctx.Store.AddBill("BOS_Attachment", a);
            }
            // Head-level attachments use entry key " " and entry id "-1"; the row-level one names
            // FEntity and row 102.
            Attach("1", " ", "-1", "contract.pdf", 2);
            // offer.pdf is dated earlier than contract.pdf, so listing by creation time puts offer
            // first even though contract was added first.
            Attach("1", " ", "-1", "offer.pdf", 1);
            // This attachment belongs to bill "2" and must not appear on SO001.
            Attach("2", " ", "-1", "other.pdf", 1);
            Attach("1", "FEntity", "102", "nut-drawing.dwg", 1);
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 6, 4, "${Attach_FEntity.FFileName}");
                Set(t, 9, 0, "${Attach_FBillHead.FFileName}");
            });

            var texts = Texts(Read(PrintTests.Print(host, false, null)).GetSheet("SO001"));

            // The head attachments fill the last two texts of the sheet, oldest first.
            Assert.Equal(new[] { "offer.pdf", "contract.pdf" }, texts.Skip(texts.Count - 2));
            // The entry attachment lands three texts after "Nut" on that entry row.
            Assert.Equal("nut-drawing.dwg", texts[texts.IndexOf("Nut") + 3]);
            Assert.DoesNotContain("other.pdf", texts);
        }
    }
}
