/*
 * Converts a note-print template into a template workbook with ExportTemplate.ToBuffer; the
 * note-print template is XML whose elements are placed by x and y. The file then checks how cell
 * parameters come out when printed. Barcode and QR code pictures must decode back to the bill
 * number. NumFormatter styles write numbers in words or in other groupings, and a field with a
 * masking type prints partly as stars. Pictures are found through the sheet's drawing patriarch
 * and decoded with ZXing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ExcelPrint.Core.Export;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using NPOI.XSSF.UserModel;
using Xunit;
using static ExcelPrint.Core.Tests.SampleHost;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Job 2 (a template from a note-print template) and job 13 (barcodes, number styles, masking).</summary>
    public class NotePrintAndCellParameterTests
    {
        /// <summary>
        /// Makes a 4x4 PNG and returns it as Base64, which is the form the Picture element's image
        /// attribute takes here.
        /// </summary>
        private static string Png()
        {
            using (var bitmap = new Bitmap(4, 4))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        [Fact]
        public void NoteTemplate_BecomesTemplateRows()
        {
            var host = new SampleHost();
            // The page holds text, two fields, a picture, a barcode, a data grid with a caption
            // row and a detail row, and a signature.
            host.Ctx.Store.Metadata["NOTE1"] = new NotePrintMetadata
            {
                Xml = "<Page>" +
                      "<Text x='10' y='0' text='Sales order'/>" +
                      "<Text x='10' y='40' field='FBillNo'/><Text x='200' y='40' field='FCustId.FName'/>" +
                      "<Picture x='10' y='80' image='" + Png() + "'/><Barcode x='200' y='80' field='FBillNo' encode='QRCode' newType='true'/>" +
                      "<DataGrid x='0' y='120'><Row><Cell text='Material'/><Cell text='Qty'/></Row>" +
                      "<Row type='detail'><Cell field='FMaterial'/><Cell field='FQty'/></Row></DataGrid>" +
                      "<Signature x='0' y='200'/></Page>"
            };

            var wb = Read(new ExportTemplate(host.Ctx, host.Order).ToBuffer("NOTE1"));

            var rows = Texts(wb.GetSheet("Template"));
            // The texts come out in the order of the elements' y, then x. Head fields become
            // FBillHead keywords and detail cells become FEntity keywords. The barcode becomes an
            // ADVBARCODE_QRCode parameter, and the signature adds no text.
            Assert.Equal(new[] { "Sales order", "${FBillHead.FBillNo}", "${FBillHead.FCustId.FName}", "${FBillHead.FBillNo||ADVBARCODE_QRCode}",
                "Material", "Qty", "${FEntity.FMaterial}", "${FEntity.FQty}" }, rows);
            // The Picture element becomes exactly one picture shape, while the barcode stays a
            // keyword until printing.
            Assert.Single(((XSSFSheet)wb.GetSheet("Template")).GetDrawingPatriarch().GetShapes().OfType<XSSFPicture>());
            Assert.Equal("SAL_Order", wb.GetSheet("DataSource").GetRow(2).GetCell(1).StringCellValue);
            Assert.NotNull(wb.GetSheet("Instructions"));
        }

        [Fact]
        public void BarcodeParameter_PutsAPictureThatReadsBackAsTheValue()
        {
            var host = PrintTests.TwoBills();
            host.Template("T1", wb =>
            {
                // A linear Code 128 barcode and a QR code, both for the bill number.
                Set(wb.GetSheet("Template"), 1, 0, "${FBillHead.FBillNo||BARCODE_Code 128}");
                Set(wb.GetSheet("Template"), 1, 2, "${FBillHead.FBillNo||ADVBARCODE_QRCode}");
            });

            var sheet = (XSSFSheet)Read(PrintTests.Print(host, false, null)).GetSheet("SO002");

            var pictures = sheet.GetDrawingPatriarch().GetShapes().OfType<XSSFPicture>().ToList();
            Assert.Equal(2, pictures.Count);
            // TryHarder makes ZXing search more thoroughly; Decode returns null when nothing is
            // found, which the ?. turns into a failed comparison.
            var reader = new ZXing.BarcodeReader { Options = { TryHarder = true } };
            foreach (var picture in pictures)
            {
                using (var bitmap = new Bitmap(new MemoryStream(picture.PictureData.Data)))
                {
                    Assert.Equal("SO002", reader.Decode(bitmap)?.Text);
                }
            }
        }

        [Fact]
        public void NumberStyles_WriteTheNumberInWords()
        {
            // The first five styles write 1234.5 in Chinese numerals, the currency ones with money
            // units. SpNum_N1031 groups the digits with dots and uses a comma before the decimals.
            // An unknown style returns the input unchanged.
            Assert.Equal("壹仟贰佰叁拾肆元伍角", NumFormatter.Format("SpNum_RMB", "1234.5"));
            Assert.Equal("壹仟贰佰叁拾肆圆伍角整", NumFormatter.Format("SpNum_RMBYDZ", "1234.5"));
            Assert.Equal("壹仟贰佰叁拾肆点伍", NumFormatter.Format("SpNum_DBNum2", "1234.5"));
            Assert.Equal("一千二百三十四点五", NumFormatter.Format("SpNum_1", "1234.5"));
            // For 10005 the empty places between ten thousand and five are written as a single
            // zero word.
            Assert.Equal("壹万零伍元整", NumFormatter.Format("SpNum_RMBDZ", "10005"));
            Assert.Equal("1.234,50", NumFormatter.Format("SpNum_N1031", "1234.5"));
            Assert.Equal("1234.5", NumFormatter.Format("SpNum_Unknown", "1234.5"));
        }

        [Fact]
        public void PrintedCells_ApplyNumberStylesAndMasks()
        {
            var host = PrintTests.TwoBills();
            // Masking type Name on FMaterial keeps the first character and stars the rest, so Bolt
            // prints as B***.
            host.Order.BusinessInfo.GetField("FMaterial").CvpMkTypeId = "Name";
            // Column 4 of the entry row gets the price in the SpNum_RMB style, so 1.5 prints as
            // 壹元伍角.
            host.Template("T1", wb => Set(wb.GetSheet("Template"), 6, 4, "${FEntity.FPrice||SpNum_RMB}"));

            var sheet = Read(PrintTests.Print(host, false, null)).GetSheet("SO001");

            Assert.Equal(new[] { "B***", "壹元伍角" }, new[] { sheet.GetRow(6).GetCell(1).StringCellValue, sheet.GetRow(6).GetCell(4).StringCellValue });
        }
    }
}
