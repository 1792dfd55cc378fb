/*
 * Formats numeric cell text according to a number-style code. The static Format strips the
 * "SpNum_" prefix from the code and parses the rest into NumStyle. It then formats through one
 * cached instance per style, which lives in a dictionary shared across threads. If the code does
 * not parse, or anything throws, the input text comes back unchanged. An instance either
 * translates the number through a LanguageCondition, or, for N1031 (which has none), writes it as
 * a grouped number using culture 1031 number rules. Currency styles are rounded to two decimals
 * first and may get a negative-number prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Kingdee.BOS.NotePrinting.Ctrl.ExtCommon.DigitalStyle;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    /// <summary>
    /// 单元格数字格式化处理类
    /// </summary>
    public class NumFormatter
    {
        #region【参数】

        /// <summary>
        /// Holds the enum name of the style; every later style test is a case-insensitive string
        /// comparison against it.
        /// </summary>
        private string _style;
        /// <summary>
        /// Null only for the N1031 style, and that null is what sends Format down the
        /// DecimalToEngString path instead of translation.
        /// </summary>
        private LanguageCondition _lc;
        /// <summary>
        /// One shared cache for all threads, holding at most one formatter per NumStyle; values are
        /// stored as object and cast back in GetInstance.
        /// </summary>
        private static ConcurrentDictionary<NumStyle, Object> _numFormatter = new ConcurrentDictionary<NumStyle, object>();

        #endregion【参数】

        #region【构造函数】

        /// <summary>
        /// Private, so instances are only created through GetInstance. For N1031 it returns before
        /// creating a LanguageCondition, leaving _lc null.
        /// </summary>
        private NumFormatter(NumStyle style)
        {
            _style = style.ToString();

            if (_style.EqualsIgnoreCase("N1031") == true)
            {
                return;
            }

            _lc = new LanguageCondition(_style);
        }
        #endregion【构造函数】

        #region【方法】

        /// <summary>
        /// 数字格式化，格式化来自：基础资料手工数字格式，表体金额字段-取数金额格式
        /// </summary>
        /// <param name="style"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static string Format(string style, string number)
        {
            try
            {
                // For example "SpNum_DBNum1" becomes "DBNum1"; the prefix is removed wherever it
                // occurs, in any letter case.
                style = Regex.Replace(style, "SpNum_", "", RegexOptions.IgnoreCase);//基础资料的数字格式选择框，获取到的编码是带前缀的
                NumStyle type;

                // A code that does not name a NumStyle member falls through and the number is
                // returned as given.
                if (Enum.TryParse(style, out type) == true)
                {
                    return GetInstance(type).Format(number);
                }

                return number;
            }
            catch (Exception)
            {
                // Any exception from parsing the style or formatting the value is swallowed, so
                // the cell keeps its raw text.
                return number;
            }
        }

        public static NumFormatter GetInstance(NumStyle style)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored and returned for a style.
            return _numFormatter.GetOrAdd(style, (s) =>
            {
                return new NumFormatter(s);
            }) as NumFormatter;
        }

        public string Format(string number)
        {
            if (_lc != null)
            {
                // For these currency styles the text is first fixed to two decimals, then possibly
                // prefixed for negatives; other styles skip both steps.
                if (_style.IsContained("Dollar", "RMB", "RMBDZ", "RMBYDZ"))
                {
                    number = RoundForAmount(number);//先格式化为两位小数
                    number = RMBParse(number);
                }

                // Rounding has already run for currency styles, so "0" has become "0.00" and does
                // not match here. Only DBNum1 and DBNum2 get a dedicated zero character; every
                // other style goes on to translation.
                if (number.EqualsIgnoreCase("0"))
                {
                    if (_style.EqualsIgnoreCase(NumStyle.DBNum1.ToString()))
                    {
                        return "〇";
                    }
                    if (_style.EqualsIgnoreCase(NumStyle.DBNum2.ToString()))
                    {
                        return "零";
                    }
                }

                return _lc.translate2(number);
            }

            // Reached only when _lc is null, which happens only for the N1031 style.
            return DecimalToEngString(number);
        }

        /// <summary>
        /// 人民币/日元
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private string RMBParse(string number)
        {
            // Dollar is rounded but never gets the prefix. For example, "-12.5" under RMB is
            // rounded to "-12.50" and then becomes the localized negative marker followed by
            // "-12.50", so the minus sign is kept.
            if (_style.IsContained("RMB", "RMBDZ", "RMBYDZ")
                && number.IsNullOrEmptyOrWhiteSpace() == false
                && number.Length > 0 && number[0] == '-')
            {
                number = string.Format("{0}{1}", ResManager.LoadKDString("(负数)", "00222215000036227", SubSystemType.BOS), number);
            }

            return number;
        }

        /// <summary>
        /// 保留2位小数(数据库不会计算精度，SQL导出也无法计算精度)
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private string RoundForAmount(string number)
        {
            decimal data;

            // Text that does not parse as a decimal, such as an empty string, is returned
            // untouched. For example, "3.456" becomes "3.46"; the format string and parsing both
            // use the current culture.
            if (Decimal.TryParse(number, out data))
            {
                return data.ToString("0.00");
            }

            return number;
        }

        /// <summary>
        /// 格式化为区域设置1031的千分位数字样式
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private string DecimalToEngString(string number)
        {
            decimal data;

            if (decimal.TryParse(number, out data))
            {
                NumberFormatInfo numberFormatInfo;

                try
                {
                    // Creating culture 1031 can fail on a machine without it. In that case a fresh
                    // culture-independent NumberFormatInfo is used instead, so formatting still
                    // succeeds.
                    var chCulture = new CultureInfo(1031);
                    numberFormatInfo = chCulture.NumberFormat;
                }
                catch
                {
                    numberFormatInfo = new NumberFormatInfo();
                }

                // The "n" format adds group separators and uses the format info's default number
                // of decimal digits; with the fallback info, 1234.5 gives "1,234.50".
                return data.ToString("n", numberFormatInfo);
            }

            return number;
        }

        #endregion【方法】
    }
}
