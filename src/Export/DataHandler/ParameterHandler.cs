/*
 * Applies special parameters appended to a template cell's text. The cell overload splits a string
 * cell on "||" and peels special parameters off the end. It joins what is left back together as
 * the raw value and hands both to the string overload. That overload gives a barcode parameter
 * priority over a special-number parameter. The cell is rewritten only when a parameter was
 * applied: byte results become an uncompressed image value, and anything else becomes a plain cell
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    /// <summary>
    /// 单元格取数控制格式参数处理类
    /// </summary>
    public static class ParameterHandler
    {
        #region【方法】

        /// <summary>
        /// 单元格取数处理
        /// </summary>
        /// <param name="rawValue"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool Process(string rawValue, List<string> parameters, InvokeType invokeType, out object newValue)
        {
            // An empty or whitespace value, or no parameters, leaves the value unchanged and
            // returns false.
            if (rawValue.IsNullOrEmptyOrWhiteSpace() == false && parameters.IsEmpty() == false)
            {
                //条码图片格式：B64_BC_[条码格式]_[条码显示的字段]
                var barCodeParam = parameters.Find(p => FieldCellInfo.IsBarCodeParameter(p));

                // Barcode wins whenever present, so a number-format parameter in the same cell is
                // ignored. Because the list was built from the end of the cell text, Find returns
                // the barcode parameter that appears last in the text.
                if (barCodeParam.IsNullOrEmptyOrWhiteSpace() == false)
                {
                    newValue = BarCodeHandler.EncodeValueToByte(barCodeParam, rawValue, invokeType);
                    return true;
                }

                //基础资料-数字格式：SpNum_[数字格式]:[小数位数]
                var numParam = parameters.Find(p => FieldCellInfo.IsSpecialNumber(p));

                if (numParam.IsNullOrEmptyOrWhiteSpace() == false)
                {
                    // Returns true even when NumFormatter does not recognise the style, because
                    // Format then gives back the raw value.
                    newValue = NumFormatter.Format(numParam, rawValue);
                    return true;
                }
            }

            newValue = rawValue;
            return false;
        }

        public static void Process(ICell cell, InvokeType invokeType)
        {
            //CellType不是String，|应该都是false，为了减少计算量
            if (cell != null && cell.CellType == CellType.String)
            {
                // For "A||B||P", where only P is a special parameter, parameters becomes [P] and
                // the raw value becomes "A||B". Scanning stops at the first non-special segment
                // from the end, so special-looking segments before it stay in the value.
                var stringValueArr = cell.StringCellValue.Split(new string[] { "||" }, StringSplitOptions.None).ToList();
                var parameters = new List<string>();

                while (stringValueArr.Count > 0)
                {
                    var last = stringValueArr.Last();

                    if (FieldCellInfo.IsSpecialParameter(last) == false)
                    {
                        //从后往前，如果不是特殊参数，立即终止判断
                        break;
                    }

                    //从后往前，存储出现的特殊参数
                    parameters.Add(last);
                    stringValueArr.RemoveAt(stringValueArr.Count - 1);
                }

                // Joining with "||" restores separators that belonged to the value itself.
                var rawValue = string.Join("||", stringValueArr);
                object newValue;

                if (Process(rawValue, parameters, invokeType, out newValue) == true)
                {
                    CellValueInfo valueInfo = new CellValueInfo();

                    // Only the barcode path yields byte[]; it gets an image value, and FillCell is
                    // set if any peeled parameter equals "FillCell", ignoring case.
                    if (newValue is byte[])
                    {
                        valueInfo = new ImageValueInfo
                        {
                            Compress = false,
                            FillCell = parameters.Any(p => p.EqualsIgnoreCase("FillCell")),
                        };
                    }

                    valueInfo.Value = newValue;
                    cell.SetValue(valueInfo);
                }
            }
        }

        #endregion【方法】
    }
}
