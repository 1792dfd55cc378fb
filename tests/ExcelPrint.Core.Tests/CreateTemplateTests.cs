/*
 * Builds a template workbook from the sample sales order's metadata and reads it back. The
 * Template sheet must hold the title, the head captions with their ${FBillHead.*} keywords (sorted
 * by top, then left), and an entry row of ${FEntity.*} keywords. The DataSource sheet must name
 * the form and list session, nested base-data and sub-entry keywords. An EntryFilters line for
 * FEntity and an Instructions sheet must also be present. Last, a newly built template must pass
 * TemplateIslegal for the same form id.
 */
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 1: a template from a form's metadata.</summary>
    public class CreateTemplateTests
    {
        [Fact]
        public void CreateTemplate_LaysOutHeadByLayoutAndEntryByTabOrder()
        {
            var host = new SampleHost();
            // CreateTemplate returns workbook bytes, and SampleHost.Read parses them so the sheets
            // can be looked up by name.
            var wb = SampleHost.Read(ExcelPrintUtils.CreateTemplate(host.Ctx, host.Order));

            var template = wb.GetSheet("Template");
            // Row 0 holds the form title; the rows after it carry the head captions and keywords.
            Assert.Equal("Sales order", template.GetRow(0).GetCell(0).StringCellValue);
            // Head captions and keywords by top, then left.
            Assert.Equal(new[] { "BillNo:", "${FBillHead.FBillNo}", "Date:", "${FBillHead.FDate}" },
                template.GetRow(2).Cells.Select(c => c.StringCellValue));
            Assert.Equal("${FBillHead.FCustId}", template.GetRow(3).GetCell(1).StringCellValue);
            // The entry: sequence first, then the fields by tab index.
            Assert.Equal(new[] { "${FEntity.FSeq}", "${FEntity.FMaterial}", "${FEntity.FQty}", "${FEntity.FPrice}" },
                template.GetRow(6).Cells.Select(c => c.StringCellValue));

            var dataSource = wb.GetSheet("DataSource");
            Assert.Equal("SAL_Order", dataSource.GetRow(2).GetCell(1).StringCellValue);
            var keywords = SampleHost.Texts(dataSource);
            Assert.Contains("${CurrentUser}", keywords);
            Assert.Contains("${FBillHead.FCustId.FNumber}", keywords);
            Assert.Contains("${FSubEntity.FDeliveryDate}", keywords);

            Assert.Contains("FEntity : ", SampleHost.Texts(wb.GetSheet("EntryFilters")));
            Assert.NotNull(wb.GetSheet("Instructions"));
            // The message from TemplateIslegal is passed as the assertion message, so a rejected
            // template reports its reason.
            Assert.True(ExcelPrintUtils.TemplateIslegal(ExcelPrintUtils.CreateTemplate(host.Ctx, host.Order), "SAL_Order", out var msg), msg);
        }
    }
}
