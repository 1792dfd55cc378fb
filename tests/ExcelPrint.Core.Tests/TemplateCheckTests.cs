/*
 * Checks the three template checks against small workbooks built in memory. Workbook makes an
 * optional "Template" sheet and a "DataSource" sheet that carries a form id. TemplateIslegal must
 * accept only readable bytes that have both sheets and the expected form id. TemplateIsException
 * must fail only on unreadable bytes. TemplateIsSavedWithWPS must react to an extra namespace
 * declaration added to the first sheet's XML.
 */
using System.IO;
using System.IO.Compression;
using Kingdee.BOS.ExcelPrint.Core;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 3: checking a template.</summary>
    public class TemplateCheckTests
    {
        private static byte[] Workbook(string formId, bool withTemplateSheet)
        {
            var wb = new XSSFWorkbook();
            if (withTemplateSheet) wb.CreateSheet("Template");
            var ds = wb.CreateSheet("DataSource");
            // The form id sits in row 2, column 1 of DataSource. The tests vary only this cell and
            // whether the Template sheet exists.
            ds.CreateRow(2).CreateCell(1).SetCellValue(formId);
            using (var ms = new MemoryStream())
            {
                wb.Write(ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void TemplateIslegal_AcceptsItsFormAndRefusesOthers()
        {
            // The message is passed as the assertion text, so a failure shows why the template was
            // refused.
            Assert.True(ExcelPrintUtils.TemplateIslegal(Workbook("SAL_Order", true), "SAL_Order", out var msg), msg);

            Assert.False(ExcelPrintUtils.TemplateIslegal(Workbook("PUR_Order", true), "SAL_Order", out msg));
            Assert.False(string.IsNullOrEmpty(msg));

            Assert.False(ExcelPrintUtils.TemplateIslegal(Workbook("SAL_Order", false), "SAL_Order", out msg));
            Assert.False(string.IsNullOrEmpty(msg));

            // Three bytes are not a workbook, so the check reports a message containing "error"
            // instead of throwing.
            Assert.False(ExcelPrintUtils.TemplateIslegal(new byte[] { 1, 2, 3 }, "SAL_Order", out msg));
            Assert.Contains("error", msg);
        }

        [Fact]
        public void TemplateIsException_OnlyRefusesUnreadableBytes()
        {
            // The return value means "readable", not "faulty": a workbook with the wrong form and
            // no Template sheet still passes.
            Assert.True(ExcelPrintUtils.TemplateIsException(Workbook("PUR_Order", false), out _));
            Assert.False(ExcelPrintUtils.TemplateIsException(new byte[] { 1, 2, 3 }, out var msg));
            Assert.False(string.IsNullOrEmpty(msg));
        }
    
        [Fact]
        public void TemplateIsSavedWithWPS_LooksForTheWpsNamespaceOnTheFirstSheet()
        {
            var bytes = Workbook("SAL_Order", true);
            Assert.False(ExcelPrintUtils.TemplateIsSavedWithWPS(bytes));

            // The bytes are copied into an expandable MemoryStream because Update mode needs a
            // writable, seekable stream that can grow.
            var ms = new MemoryStream();
            ms.Write(bytes, 0, bytes.Length);
            // leaveOpen is true so that disposing the archive writes the zip but leaves ms open
            // for ToArray below.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
            {
                var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
                string xml;
                using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
                // An entry's content is replaced by deleting it and creating a new entry under the
                // same name.
                entry.Delete();
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    // Adds the xmlns:wpsCustomData declaration to the root worksheet element; the
                    // other sheet XML is left untouched.
                    writer.Write(xml.Replace("<worksheet ", "<worksheet xmlns:wpsCustomData=\"http://www.wps.cn/officeDocument/2013/wpsCustomData\" "));
                }
            }
            Assert.True(ExcelPrintUtils.TemplateIsSavedWithWPS(ms.ToArray()));
        }
    }
}
