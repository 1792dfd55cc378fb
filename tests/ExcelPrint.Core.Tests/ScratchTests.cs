using System;
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using Xunit.Abstractions;

namespace ExcelPrint.Core.Tests
{
    public class ScratchTests
    {
        private readonly ITestOutputHelper _out;
        public ScratchTests(ITestOutputHelper o) { _out = o; }

        private void DumpWb(byte[] bytes)
        {
            var wb = SampleHost.Read(bytes);
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                var s = wb.GetSheetAt(i);
                _out.WriteLine("== " + s.SheetName + " header=" + s.Header.Center + " footer=" + s.Footer.Left + " breaks=" + string.Join(",", s.RowBreaks));
                for (int r = 0; r <= Math.Min(s.LastRowNum, 60); r++)
                {
                    var row = s.GetRow(r); if (row == null) continue;
                    _out.WriteLine(r + ": " + string.Join(" | ", row.Cells.Select(c => c.Address.FormatAsString() + "=" + c.ToString())));
                }
                var d = (s as XSSFSheet).GetDrawingPatriarch();
                if (d != null) foreach (var sh in d.GetShapes()) _out.WriteLine("shape " + sh.GetType().Name + ": " + ((sh as XSSFSimpleShape)?.Text ?? "").Substring(0, Math.Min(20, ((sh as XSSFSimpleShape)?.Text ?? "").Length)));
            }
        }

        static void Set(ISheet s, int r, int c, string v) { var row = s.GetRow(r) ?? s.CreateRow(r); (row.GetCell(c) ?? row.CreateCell(c)).SetCellValue(v); }

        [Fact]
        public void Explore()
        {
            var host = PrintTests.TwoBills();
            host.AddBill(3, "SO003", "Acme", ("Bolt", 1, 1m), ("Bolt", 4, 1m), ("Nut", 2, 1m));
            host.Ctx.Store.DeniedFields.Add("FPrice");
            host.Template("T1", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 0, 3, "${PageNumber}/${PageCount}");
                Set(t, 1, 0, "${CurrentUser}");
                Set(t, 1, 1, "${CurrentOrg}");
                Set(t, 1, 2, "${CurrentTime}");
                Set(t, 8, 0, "${Paging||EachPage_1}");
                t.Header.Center = "${FBillHead.FBillNo}";
                var dr = (XSSFDrawing)t.CreateDrawingPatriarch();
                var tb = dr.CreateTextbox(new XSSFClientAnchor(0, 0, 0, 0, 5, 1, 7, 3));
                tb.SetText(new XSSFRichTextString("Cust ${FBillHead.FCustId}"));
            });
            host.Template("T2", wb =>
            {
                var t = wb.GetSheet("Template");
                Set(t, 5, 0, "${GROUP_BEGIN}");
                t.ShiftRows(6, 6, 1);
                Set(t, 6, 0, "${GROUP_BEGIN}");
                Set(t, 7, 1, "${FEntity.FMaterial||GROUP}");
                Set(t, 8, 0, "${GROUP_END}");
            });
            var bytes = PrintTests.Print(host, false, new Dictionary<string, object>(), "T1");
            System.IO.File.WriteAllBytes("/tmp/feat1.xlsx", bytes);
            DumpWb(bytes);
            _out.WriteLine("######## T2 grouped, T1+T2, continuous, sheetname");
            try { DumpWb(ExcelPrintUtils_Fill(host, "T2", "3")); } catch (Exception e) { _out.WriteLine(e.ToString()); }
            DumpWb(PrintTests.Print(host, false, new Dictionary<string, object> { { "continuePrintSelected", "1" }, { "intervalRow", "2" }, { "dynamicSheetNameFormat", "X-${FBillHead.FBillNo}" } }, "T1", "T2"));
        }

        static byte[] ExcelPrintUtils_Fill(SampleHost host, string t, string pks) =>
            Kingdee.BOS.ExcelPrint.Core.ExcelPrintUtils.FillBillDataToTemplate(host.Ctx, SampleHost.FormId, host.Templates(t), new Dictionary<string, object>(), new Dictionary<string, string> { { t, pks } }, false);
    }
}
