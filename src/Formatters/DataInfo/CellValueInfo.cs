/*
 * Carries a cell's value and format string and turns the value into display text. The format is
 * applied only to DateTime, Double and Decimal values; other types use ToString. Null and byte
 * arrays become empty text, and a format error falls back to ToString. GetStringValueWithoutTH
 * removes the thousands-separator part of the format before formatting.
 */
using Kingdee.BOS.Util;
using System;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo
{
	/// <summary>
    /// 单元格值
    /// </summary>
    [Serializable]// 支持值的跨机传输
    public class CellValueInfo
    {
        // 单元格的值
        public object Value { get; set; }

        // 值的格式（如 0.00）
        public string DataFormat { get; set; }

        public CellInfo CellInfo { get; set; }

        public CellValueInfo()
        {
            // Starts as an empty string rather than null, so a new value renders as empty text.
            this.Value = "";
        }

        public string GetStringValue(string dataFormat)
        {
            object obj = this.Value;

            if (obj == null || obj is byte[])
            {
                return "";
            }

            string result;
            try
            {
                TypeCode tc = Type.GetTypeCode(obj.GetType());
                // Switching on the type code means other numeric types ignore the format. A double
                // 1234.5 with "0.00" gives "1234.50", while an int 1234 gives "1234" whatever the
                // format.
                switch (tc)
                {
                    case TypeCode.DateTime:
                        result = Convert.ToDateTime(obj).ToString(dataFormat);
                        break;
                    case TypeCode.Double:
                        result = Convert.ToDouble(obj).ToString(dataFormat);
                        break;
                    case TypeCode.Decimal:
                        result = Convert.ToDecimal(obj).ToString(dataFormat);
                        break;
                    default:
                        result = obj.ToString();
                        break;
                }
            }
            catch (Exception)
            {
                result = obj.ToString();
            }

            return result;
        }

        public string GetStringValue()
        {
            return GetStringValue(this.DataFormat);
        }

        /// <summary>
        /// 获取字符串，不带千分位
        /// </summary>
        /// <returns></returns>
        public string GetStringValueWithoutTH()
        {
            // Keeps only the text after the first "#,##". "#,##0.00" splits into "" and "0.00", so
            // 1234.5 prints as "1234.50" instead of "1,234.50". Anything after a second "#,##" is
            // dropped.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.DataFormat) && this.DataFormat.Contains("#,##"))
            {
                var items = this.DataFormat.Split(new string[] { "#,##" }, StringSplitOptions.None);
                if (items.Length > 1)
                {
                    return GetStringValue(items[1]);
                }
                else
                {
                    return GetStringValue("");
                }
            }
            else
            {
                return GetStringValue();
            }
        }
    }
}
