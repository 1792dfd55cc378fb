/*
 * Turns a value into a barcode image, or into BMP bytes, through the note-printing barcode
 * renderer. The string-based EncodeValue maps an encode-type string onto a BarcodeObject that
 * starts from CreateEmptyBarcodeObject, then calls the BarcodeObject overload, which hands the
 * setting to the renderer. EncodeValueToByte chains that result through ImageToByte.
 */
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.NotePrinting.KDF.Style;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Utils;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Engine.Exporter.Impl;
using Kingdee.BOS.Util;
using System;
using System.Drawing;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public static class BarCodeHandler
    {
        /// <summary>
        /// 一维码编码实现
        /// </summary>
        /// <param name="encodeType"></param>
        /// <param name="value"></param>
        /// <param name="invokeType">
        ///     由于引用了System.Drawing会导致有些异常情况导致BOS作业随机挂掉
        ///     CS作业中调用此方法时应该指明ExpandArgs为InvokeType.Client，S作业为InvokeType.Sever
        /// </param>
        /// <returns></returns>
        public static Image EncodeValue(string encodeType, object value, InvokeType invokeType = InvokeType.Server)
        {
            var obj = CreateEmptyBarcodeObject();
            obj.IsNewType = false;
            // For a type that passes IsBarCode the text after the first underscore is the
            // encoding, e.g. X_Code39 gives Code39; further segments are ignored, and a type with
            // no underscore falls back to Code 128.
            if (FieldCellInfo.IsBarCode(encodeType))
            {
                var types = encodeType.Split('_');
                if (types.Length > 1)
                {
                    if (types[1].EqualsIgnoreCase("QRCode"))
                    {
                        //繁体中文区域显示配置为QRCode，但原一维码编码实现类型为Qrcode
                        types[1] = "Qrcode";
                    }
                    obj.EncodeType = types[1];
                }
                else
                {
                    obj.EncodeType = "Code 128";
                }
            }
            else if (FieldCellInfo.IsAdvBarCode(encodeType))
            {
                var types = encodeType.Split('_');
                if (types.Length < 2)
                {
                    obj.EncodeType = "Code 128";
                }
                else
                {
                    // Advanced types switch IsNewType on. DataMatrix also gets default format and
                    // size, a square area made by copying the width into the height, and 96 DPI.
                    obj.IsNewType = true;
                    obj.EncodeType = types[1];
                    if (obj.EncodeType.EqualsIgnoreCase("DataMatrix"))
                    {
                        obj.DataMatrix.DataMatrixFormat = "Default";
                        obj.DataMatrix.Size = "Default";
                        obj.ModeSizeTpye = "default";
                        obj.setHeightLom(obj.getWidthLom());
                        obj.DPI = 96;
                    }
                }
            }
            // Trimming removes spaces around the chosen segment, so a type written as X_ Code39
            // still yields Code39.
            obj.EncodeType = obj.EncodeType.Trim();
            return EncodeValue(obj, value, invokeType);
        }

        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="encodeType"></param>
        /// <param name="value"></param>
        /// <param name="invokeType">使用方式</param>
        /// <returns></returns>
        public static Image EncodeValue(BarcodeObject setting, object value,InvokeType invokeType)
        {
            // The invoke type is passed both as its integer value and as a flag that is true only
            // for InvokeType.Server.
            return R1PBarcode_W2V.loadImage(setting, value,(int)invokeType, invokeType == InvokeType.Server);
        }

        /// <summary>
        /// 创建一个默认配置
        /// </summary>
        /// <returns></returns>
        public static BarcodeObject CreateEmptyBarcodeObject()
        {
            // Every barcode starts with a 9-point regular font and a 160 by 60 pixel area
            // converted to the renderer's units; the string overload then changes only the
            // type-related settings.
            var ret = new BarcodeObject();
            StyleAttributes s = ret.GetNotNullSA();
            using (var font = new Font("宋体", 9, FontStyle.Regular))
            {
                s.setFont(font);
            }
            //设定一个初始大小
            ret.setWidthLom(Kingdee.BOS.NotePrinting.ReportOne.Common.Utils.Util.pixel2Lom(160));
            ret.setHeightLom(Kingdee.BOS.NotePrinting.ReportOne.Common.Utils.Util.pixel2Lom(60));
            return ret;
        }

        /// <summary>
        /// 由于一维码生成使用了System.Drawing，存在异常，导致内置对象FormConvert调用[CreateDocument]会导致BOS服务异常，因此同步增加的一个方法
        /// 作为临时解决方案
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static byte[] ImageToByte(Image img)
        {
            if (img == null)
            {
                return null;
            }
            using (var ms = new System.IO.MemoryStream())
            {
                // The image is encoded as BMP; the stream is rewound and its whole length is
                // copied into a new array.
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] bytes = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(bytes, 0, (int)ms.Length);
                ms.Close();
                return bytes;
            }
        }

        /// <summary>
        /// 一维码编码实现
        /// </summary>
        /// <param name="encodeType"></param>
        /// <param name="value"></param>
        /// <param name="invokeType">
        /// 由于引用了System.Drawing会导致有些异常情况导致BOS作业随机挂掉，
        /// CS作业中调用此方法时应该指明参数为InvokeType.Client，S作业为InvokeType.Sever
        /// </param>
        /// <returns></returns>
        public static byte[] EncodeValueToByte(string encodeType, object value, InvokeType invokeType = InvokeType.Server)
        {
            // Returns null when the encoder returns no image. The image is released once it is
            // turned into bytes.
            using (var image = BarCodeHandler.EncodeValue(encodeType, value, invokeType))
            {
                return BarCodeHandler.ImageToByte(image);
            }
        }
    }
}
