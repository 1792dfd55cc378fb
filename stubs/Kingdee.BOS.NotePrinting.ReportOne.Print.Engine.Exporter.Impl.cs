// Stand-in for the host platform's barcode renderer (Kingdee.BOS.NotePrinting.ReportOne.Print.Engine.Exporter.Impl):
// it hands on to ZXing.Net. Not the host's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Utils;
using R1Util = Kingdee.BOS.NotePrinting.ReportOne.Common.Utils.Util;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element;
using ZXing;
using ZXing.Common;

namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Engine.Exporter.Impl
{
    public static class R1PBarcode_W2V
    {
        private static readonly Dictionary<string, BarcodeFormat> Formats = new Dictionary<string, BarcodeFormat>(StringComparer.OrdinalIgnoreCase)
        {
            { "code128", BarcodeFormat.CODE_128 },
            { "code39", BarcodeFormat.CODE_39 },
            { "code93", BarcodeFormat.CODE_93 },
            { "qrcode", BarcodeFormat.QR_CODE },
            { "datamatrix", BarcodeFormat.DATA_MATRIX },
            { "pdf417", BarcodeFormat.PDF_417 },
            { "aztec", BarcodeFormat.AZTEC },
            { "ean13", BarcodeFormat.EAN_13 },
            { "ean8", BarcodeFormat.EAN_8 },
            { "upca", BarcodeFormat.UPC_A },
            { "upce", BarcodeFormat.UPC_E },
            { "itf", BarcodeFormat.ITF },
            { "codabar", BarcodeFormat.CODABAR }
        };

        /// <summary>The value drawn as the setting's barcode type, at the setting's size.</summary>
        public static Image loadImage(BarcodeObject setting, object value, int invokeType, bool isServer)
        {
            var name = (setting.EncodeType ?? "Code 128").Replace(" ", "").Replace("-", "").Replace("_", "");
            if (!Formats.TryGetValue(name, out var format))
            {
                throw new NotSupportedException("Barcode type not supported: " + setting.EncodeType);
            }
            var writer = new BarcodeWriter
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = Math.Max(1, R1Util.lom2Pixel(setting.getWidthLom())),
                    Height = Math.Max(1, R1Util.lom2Pixel(setting.getHeightLom())),
                    Margin = 2
                }
            };
            return writer.Write(Convert.ToString(value));
        }
    }
}
