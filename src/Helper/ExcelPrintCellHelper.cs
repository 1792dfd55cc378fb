/*
 * Writes text into NPOI cells, cutting overlong strings and giving a text data format to values
 * that begin with one of the listed leading strings.
 */
using Kingdee.BOS.Util;
using NPOI.SS.UserModel;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Helper
{
    internal class ExcelPrintCellHelper
    {
        /// <summary>
        /// A value starting with any of these entries gets the text format; only the start of the
        /// value is compared.
        /// </summary>
        public static readonly string[] InvalidCharArray = new string[] { "=", "+", "-", "&", "\\", "@" };

        /// <summary>
        /// 设置单元格文本值
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="val"></param>
        public static void SetTextCellValue(ICell cell, object val)
        {
            if(cell == null)
            {
                return;
            }
            var txtVal = val.Object2String();
            if (!txtVal.IsNullOrEmptyOrWhiteSpace())
            {
                txtVal = TruncateString(txtVal);
            }
            if (!IsValidText(txtVal))//如果以当前数组中的字符开头 则设置为 文本格式
            {
                IWorkbook workbook = null;
                // The style is applied only when the cell reaches a workbook through its row and
                // sheet. A fresh style replaces the cell's existing one, and the value is written
                // either way.
                if (cell.Row != null && cell.Row.Sheet != null && cell.Row.Sheet.Workbook != null)
                {
                    workbook = cell.Row.Sheet.Workbook;
                    ICellStyle cs = workbook.CreateCellStyle();
                    cs.DataFormat = workbook.CreateDataFormat().GetFormat("@");
                    cell.CellStyle = cs;
                }
            }
            cell.SetCellValue(txtVal);
        }

        private static bool IsValidText(string input)
        {
            // Blank text is never given the text format.
            if (input.IsNullOrEmptyOrWhiteSpace())
            {
                return true;
            }
            foreach (string str in InvalidCharArray)
            {
                if (input.StartsWith(str))
                {
                    return false;
                }
            }

            return true;
        }
        // No exception
        private static string TruncateString(string source)
        {
            // A 40000-character string keeps its first 32767 characters, and shorter strings
            // return unchanged.
            if (source.Length < 32767)
            {
                return source;
            }

            return source.Substring(0, 32767);
        }
    }
}
