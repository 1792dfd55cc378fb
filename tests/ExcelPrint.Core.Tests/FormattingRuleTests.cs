/*
 * Edits the generated template, prints the sample order through PrintTests.Print, and checks the
 * keywords and parameters that printing and exporting share. The covered features are paging with
 * page numbers and row breaks, grouping, and continuous printing into one sheet. Others are copy
 * areas that join head values, and sheet naming. The tests also check header, footer and text-box
 * keywords with session values, print counts and multi-select base data, denied fields, the
 * licence watermark, and image fields. Cells are read back by row and column, and each sheet is
 * named by bill number unless a name format is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.ExcelPrint.Core;
using Kingdee.BOS.Orm.DataEntity;
using NPOI.XSSF.UserModel;
using Xunit;
using static ExcelPrint.Core.Tests.SampleHost;

namespace ExcelPrint.Core.Tests
{
    /// <summary>The rules of the formatting path that printing and exporting rest on.</summary>
    public class FormattingRuleTests
    {
        /// <summary>
        /// Returns null when the row or cell is absent, so a missing cell fails an equality check
        /// instead of throwing.
        /// </summary>
        private static string Text(NPOI.SS.UserModel.ISheet sheet, int row, int col) => sheet.GetRow(row)?.GetCell(col)?.ToString();

        [Fact]
        public void Paging_PutsEachPagesRowsUnderANumberedCopyOfTheTemplate()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 1, 1m), ("Nut", 2, 1m), ("Gear", 3, 1m));
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 0, 3, "${PageNumber}");
                Set(t, 0, 4, "${PageCount}");
                // The paging keyword sits in row 8, below the entry row. EachPage_1 puts one entry
                // row on each page, and Divider_RowBreak adds a row break after each page but the
                // last.
                Set(t, 8, 0, "${Paging||EachPage_1||Divider_RowBreak}");
            });

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            // Three entry rows at one per page make three pages, so the first page's number cells
            // read 1 and 3.
            Assert.Equal(new[] { "1", "3" }, new[] { Text(sheet, 0, 3), Text(sheet, 0, 4) });
            // Each page copy starts seven rows below the last one (rows 0, 7 and 14). That puts
            // the entry rows at 6, 13 and 20 and the row breaks after 6 and 13.
            Assert.Equal(new[] { "2", "3" }, new[] { Text(sheet, 7, 3), Text(sheet, 14, 3) });
            Assert.Equal(new[] { "Bolt", "Nut", "Gear" }, new[] { 6, 13, 20 }.Select(r => Text(sheet, r, 1)));
            Assert.Equal(new[] { 6, 13 }, sheet.RowBreaks);
        }

        [Fact]
        public void Paging_WithASubEntryRow_PrintsABillWithoutLines()
        {
            var host = new SampleHost();
            // The bill has no entry rows at all.
            host.AddBill(1, "SO001", "Acme");
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                // Row 7 gets a sub-entry keyword beneath the entry row.
                Set(t, 7, 1, "${FSubEntity.FDeliveryDate}");
                Set(t, 8, 0, "${Paging||EachPage_2}");
            });

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            Assert.Equal("SO001", Text(sheet, 2, 1));
            // No keyword may be left in any cell, even though the entry and sub-entry rows have no
            // data.
            Assert.DoesNotContain(Texts(sheet), t => t.Contains("${"));
        }

        [Fact]
        public void Grouping_GathersTheRowsOfOneGroup()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 1, 1m), ("Nut", 2, 1m), ("Bolt", 3, 1m));
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                // Shifting row 6 down by one moves the entry row to 7, which frees row 6 for
                // GROUP_BEGIN and leaves row 8 for GROUP_END.
                t.ShiftRows(6, 6, 1);
                Set(t, 6, 0, "${GROUP_BEGIN}");
                Set(t, 7, 1, "${FEntity.FMaterial||GROUP}");
                Set(t, 8, 0, "${GROUP_END}");
            });

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            // Rows with the same material are gathered in first-seen order, and each keeps its own
            // quantity: Bolt 1, Bolt 3, Nut 2.
            Assert.Equal(new[] { "Bolt", "Bolt", "Nut" }, Enumerable.Range(6, 3).Select(r => Text(sheet, r, 1)));
            Assert.Equal(new[] { "1", "3", "2" }, Enumerable.Range(6, 3).Select(r => Text(sheet, r, 2)));
        }

        [Fact]
        public void ContinuousPrinting_PutsTheBillsInOneSheetWithIntervalRows()
        {
            var host = PrintTests.TwoBills();
            host.Template();

            // continuePrintSelected puts both bills on one sheet, and intervalRow sets three rows
            // between them.
            var wb = Read(PrintTests.Print(host, false, new Dictionary<string, object> { { "continuePrintSelected", "1" }, { "intervalRow", "3" } }));

            Assert.Equal(1, wb.NumberOfSheets);
            var sheet = wb.GetSheetAt(0);
            Assert.Equal("SO001", Text(sheet, 2, 1));
            Assert.Equal("Nut", Text(sheet, 7, 1));
            // Eight template rows and three interval rows.
            Assert.Equal("SO002", Text(sheet, 13, 1));
            // The second bill is offset by 11 rows, so its number lands at 2 + 11 = 13 and its
            // first entry at 6 + 11 = 17.
            Assert.Equal("Gear", Text(sheet, 17, 1));
        }

        [Fact]
        public void CopyArea_JoinsTheBillsHeadValues_LeavingEmptyOnesOut()
        {
            var host = new SampleHost();
            host.AddBill(1, "SO001", "Acme", ("Bolt", 1, 1m));
            // Bill 2 has no number, so its empty value is left out of the joined text.
            host.AddBill(2, null, "Zenith", ("Gear", 1, 1m));
            host.AddBill(3, "SO003", "Acme", ("Nut", 1, 1m));
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 1, 0, "${COPY_BEGIN}");
                // JoinWhenMerge_; joins the head values of the bills in the copy area with a
                // semicolon.
                Set(t, 2, 1, "${FBillHead.FBillNo||JoinWhenMerge_;}");
                Set(t, 4, 0, "${COPY_END}");
            });

            // Bills 1, 2 and 3 are filled together, and the joined text is looked for on the first
            // sheet.
            var texts = Texts(Read(ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, FormId, host.Templates("T1"), new Dictionary<string, object>(),
                new Dictionary<string, string> { { "T1", "1,2,3" } }, false)).GetSheetAt(0));

            Assert.Contains("SO001;SO003", texts);
        }

        [Fact]
        public void SheetNames_FollowTheFormat_AndEachMoreTemplateAddsASuffix()
        {
            var host = PrintTests.TwoBills();
            host.Template("T1");
            host.Template("T2");

            // The name format replaces each head keyword with the bill's value, and the sheets
            // from the second template, T2, get the suffix _1.
            var wb = Read(PrintTests.Print(host, false, new Dictionary<string, object> { { "dynamicSheetNameFormat", "${FBillHead.FCustId}-${FBillHead.FBillNo}" } }, "T1", "T2"));

            Assert.Equal(new[] { "Acme-SO001", "Zenith-SO002", "Acme-SO001_1", "Zenith-SO002_1" },
                Enumerable.Range(0, wb.NumberOfSheets).Select(i => wb.GetSheetName(i)));
            // Acme-SO001_1 is T2's sheet for bill 1 and holds the same entry rows as T1's sheet.
            Assert.Equal("Nut", Text(wb.GetSheet("Acme-SO001_1"), 7, 1));

            var sameNumber = new SampleHost();
            sameNumber.AddBill(1, "SO/1", "Acme", ("Bolt", 1, 1m));
            sameNumber.AddBill(2, "SO/1", "Zenith", ("Gear", 1, 1m));
            sameNumber.Template();
            var named = Read(PrintTests.Print(sameNumber, false, null));
            // The slash is dropped from the sheet name, and the second bill with the same number
            // gets the suffix _1.
            Assert.Equal(new[] { "SO1", "SO1_1" }, Enumerable.Range(0, named.NumberOfSheets).Select(i => named.GetSheetName(i)));
        }

        [Fact]
        public void SheetKeywords_FillHeaderFooterTextBoxesAndSessionValues()
        {
            var host = PrintTests.TwoBills();
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 1, 0, "${CurrentUser}");
                Set(t, 1, 1, "${CurrentOrg}");
                Set(t, 1, 2, "${CurrentTime}");
                t.Header.Center = "${FBillHead.FBillNo}";
                t.Footer.Left = "${FBillHead.FCustId}";
                t.Footer.Right = "${FEntity.FMaterial} for ${FBillHead.FCustId}";
                // The text box spans columns 5 to 7 and rows 1 to 3, and its text mixes a literal
                // with a head keyword.
                var box = ((XSSFDrawing)t.CreateDrawingPatriarch()).CreateTextbox(new XSSFClientAnchor(0, 0, 0, 0, 5, 1, 7, 3));
                box.SetText(new XSSFRichTextString("Customer ${FBillHead.FCustId}"));
            });

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO002");

            Assert.Equal("SO002", sheet.Header.Center);
            Assert.Equal("Zenith", sheet.Footer.Left);
            Assert.Equal("Gear for Zenith", sheet.Footer.Right);
            // GetKeys returns the text between each pair of the given start and end markers, in
            // order.
            Assert.Equal(new[] { "A", "B" }, Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo.CellInfo.GetKeys("$A$ and $B$", "$", "$"));
            Assert.Contains("Customer Zenith", ShapeTexts(sheet));
            // CurrentUser and CurrentOrg come from the test session, and CurrentTime is written as
            // a date cell holding today.
            Assert.Equal(new[] { "tester", "Head Office" }, new[] { Text(sheet, 1, 0), Text(sheet, 1, 1) });
            Assert.Equal(DateTime.Today, sheet.GetRow(1).GetCell(2).DateCellValue?.Date);
        }

        [Fact]
        public void FieldValues_CountThisPrint_AndListEachItemsBaseData()
        {
            var host = new SampleHost();
            // A BD_Group form with a single name field supplies the base data behind the
            // customer's new FGroup field.
            var group = new BusinessInfo(new Kingdee.BOS.Core.Metadata.FormElement.Form { Id = "BD_Group" });
            group.Add(new Kingdee.BOS.Core.Metadata.EntityElement.HeadEntity { Key = "FBillHead", Name = new LocaleValue("Group") });
            group.Add(new Field("FName") { EntityKey = "FBillHead", Name = new LocaleValue("Name") });
            host.Ctx.Store.AddForm(new FormMetadata { Id = "BD_Group", Name = new LocaleValue("Group"), BusinessInfo = group, ModelTypeId = 400 });
            host.Customer.Add(new BaseDataField("FGroup") { EntityKey = "FBillHead", Name = new LocaleValue("Group"), LookUpObject = new LookUpObject("BD_Group", group), SrcDisplayFieldName = "FName" });
            // FPrintTimes holds the print count, and FAgents is a multi-select of customers, each
            // shown by its FGroup.
            host.Order.BusinessInfo.Add(new PrintTimesField("FPrintTimes") { EntityKey = "FBillHead", Name = new LocaleValue("Printed") });
            host.Order.BusinessInfo.Add(new MulBaseDataField("FAgents") { EntityKey = "FBillHead", Name = new LocaleValue("Agents"), LookUpObject = new LookUpObject("BD_Customer", host.Customer), SrcDisplayFieldName = "FGroup" });
            // The type is rebuilt after the new fields are added, so the bill projected onto it
            // can carry values for them.
            var type = host.Order.BusinessInfo.GetDynamicObjectType(true);
            var bill = host.AddBill(1, "SO001", "Acme", ("Bolt", 1, 1m)).ProjectTo(type);
            // The stored count is 2, so this print shows 3.
            bill["FPrintTimes"] = 2;
            foreach (var name in new[] { "North", "South" })
            {
                // Each agent item holds a customer whose FGroup refers to a group named North or
                // South.
                var item = new DynamicObject(((DynamicObjectCollection)bill["FAgents"]).DynamicCollectionItemPropertyType);
                var agent = new DynamicObject(host.Customer.GetDynamicObjectType(true));
                agent["FGroup"] = new DynamicObject(group.GetDynamicObjectType());
                ((DynamicObject)agent["FGroup"])["FName"] = name;
                item["FAgents"] = agent;
                ((DynamicObjectCollection)bill["FAgents"]).Add(item);
            }
            // The projected bill replaces the stored one, so printing reads the new fields.
            host.Ctx.Store.Bills[FormId][0] = bill;
            host.Template("T1", wb =>
            {
                Set(wb.GetSheet("Template"), 1, 0, "${FBillHead.FPrintTimes}");
                Set(wb.GetSheet("Template"), 1, 1, "${FBillHead.FAgents}");
            });

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            // The print count shows 3, and the agents' group names are joined with a semicolon.
            Assert.Equal(new[] { "3", "North;South" }, new[] { Text(sheet, 1, 0), Text(sheet, 1, 1) });
        }

        [Fact]
        public void DeniedFields_PrintAsStars_AndEverySheetCarriesTheLicenceWatermark()
        {
            var host = PrintTests.TwoBills();
            // Denying FPrice prints that column as *** while the quantity next to it prints
            // normally.
            host.Ctx.Store.DeniedFields.Add("FPrice");
            host.Template();

            var wb = Read(PrintTests.Print(host, false, null));

            Assert.Equal(new[] { "2", "***" }, new[] { Text(wb.GetSheet("SO001"), 6, 2), Text(wb.GetSheet("SO001"), 6, 3) });
            // Every sheet must have a shape whose text starts with the licence watermark text.
            Assert.All(Enumerable.Range(0, wb.NumberOfSheets), i => Assert.Contains(ShapeTexts(wb.GetSheetAt(i)), t => t.StartsWith("演示版")));
        }
    
        [Fact]
        public void ImageFields_PutTheFileServersPictureInTheCell()
        {
            var host = new SampleHost();
            host.Order.BusinessInfo.Add(new ImageFileServerField("FPhoto") { EntityKey = "FBillHead", Name = new LocaleValue("Photo") });
            var fileId = Guid.NewGuid().ToString();
            // An 8x8 PNG is saved in the file store under a new id, and the bill's FPhoto field
            // later holds that id.
            using (var bitmap = new System.Drawing.Bitmap(8, 8))
            using (var ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                host.Ctx.Store.Files[fileId] = ms.ToArray();
            }
            var bill = host.AddBill(1, "SO001", "Acme", ("Bolt", 1, 1m));
            // The bill is projected onto the type that includes FPhoto before the id is set on it.
            host.Ctx.Store.Bills[FormId][0] = bill.ProjectTo(host.Order.BusinessInfo.GetDynamicObjectType(true));
            host.Ctx.Store.Bills[FormId][0]["FPhoto"] = fileId;
            host.Template("T1", wb => Set(wb.GetSheet("Template"), 1, 0, "${FBillHead.FPhoto}"));

            var sheet = (XSSFSheet)Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            var picture = sheet.GetDrawingPatriarch().GetShapes().OfType<XSSFPicture>().Single();
            // The picture's bytes must equal the stored file, and its anchor must start at row 1,
            // where the keyword was.
            Assert.Equal(host.Ctx.Store.Files[fileId], picture.PictureData.Data);
            Assert.Equal(1, picture.ClientAnchor.Row1);
        }
    }
}
