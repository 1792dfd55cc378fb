// Stand-in for the host platform's digit styles (Kingdee.BOS.NotePrinting.Ctrl.ExtCommon.DigitalStyle):
// numbers written in Chinese digits (DBNum1, DBNum2) and as an RMB amount in words (RMB, RMBDZ, RMBYDZ). Not the host's code.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.NotePrinting.Ctrl.ExtCommon.DigitalStyle
{
    public class LanguageCondition
    {
        private const string Lower = "〇一二三四五六七八九";
        private const string Upper = "零壹贰叁肆伍陆柒捌玖";
        private static readonly string[] LowerUnits = { "", "十", "百", "千" };
        private static readonly string[] UpperUnits = { "", "拾", "佰", "仟" };
        private static readonly string[] Sections = { "", "万", "亿", "万亿" };

        private readonly string _style;

        public LanguageCondition(string style)
        {
            _style = style ?? "";
        }

        /// <summary>The number in this style; a style it does not write, or no number, gives the text back.</summary>
        public string translate2(string number)
        {
            // A text before the number, such as a negative marker, is kept.
            var match = Regex.Match(number ?? "", @"^(.*?)(-?\d+(\.\d+)?)$");
            if (!match.Success || !decimal.TryParse(match.Groups[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) return number;
            var prefix = match.Groups[1].Value;
            switch (_style.ToUpperInvariant())
            {
                case "DBNUM1":
                    return prefix + Digits(value, Lower, LowerUnits);
                case "DBNUM2":
                    return prefix + Digits(value, Upper, UpperUnits);
                case "RMB":
                    return prefix + Amount(value, "元", false);
                case "RMBDZ":
                    return prefix + Amount(value, "元", true);
                case "RMBYDZ":
                    return prefix + Amount(value, "圆", true);
                default:
                    return number;
            }
        }

        private static string Digits(decimal value, string digits, string[] units)
        {
            var sign = value < 0 ? "负" : "";
            value = Math.Abs(value);
            var text = value.ToString(CultureInfo.InvariantCulture);
            var point = text.IndexOf('.');
            var result = sign + Integer(decimal.Truncate(value), digits, units);
            if (point >= 0)
            {
                var fraction = text.Substring(point + 1).TrimEnd('0');
                if (fraction.Length > 0)
                {
                    result += "点";
                    foreach (var c in fraction) result += digits[c - '0'];
                }
            }
            return result;
        }

        /// <summary>An amount in words; with whole, 整 closes an amount without fen.</summary>
        private static string Amount(decimal value, string yuanUnit, bool whole)
        {
            var sign = value < 0 ? "负" : "";
            value = Math.Round(Math.Abs(value), 2);
            var yuan = decimal.Truncate(value);
            var cents = (int)((value - yuan) * 100);
            int jiao = cents / 10, fen = cents % 10;
            var result = new StringBuilder(sign);
            if (yuan > 0) result.Append(Integer(yuan, Upper, UpperUnits)).Append(yuanUnit);
            if (cents == 0) return (yuan == 0 ? "零" + yuanUnit : result.ToString()) + (whole ? "整" : "");
            if (jiao > 0) result.Append(Upper[jiao]).Append("角");
            else if (yuan > 0) result.Append(Upper[0]);
            if (fen > 0) result.Append(Upper[fen]).Append("分");
            else if (whole) result.Append("整");
            return result.ToString();
        }

        /// <summary>A whole number in groups of four digits, zeros read once where they stand between digits.</summary>
        private static string Integer(decimal value, string digits, string[] units)
        {
            if (value == 0) return digits[0].ToString();
            var text = value.ToString("0", CultureInfo.InvariantCulture);
            var result = new StringBuilder();
            var zero = false;
            for (int i = 0; i < text.Length; i++)
            {
                int d = text[i] - '0';
                int pos = text.Length - 1 - i;
                if (d == 0)
                {
                    zero = true;
                }
                else
                {
                    if (zero && result.Length > 0) result.Append(digits[0]);
                    zero = false;
                    result.Append(digits[d]).Append(units[pos % 4]);
                }
                if (pos % 4 == 0 && pos > 0 && text.Substring(Math.Max(0, i - 3), Math.Min(4, i + 1)).Trim('0').Length > 0)
                {
                    result.Append(Sections[pos / 4]);
                }
            }
            return result.ToString();
        }
    }
}
