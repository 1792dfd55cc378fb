/*
 * Recognises Sum(...) and Phonetic(...) expressions with a case-insensitive name test plus a check
 * for the closing parenthesis. For those expressions it strips the name and the parentheses to
 * leave the cell range text that sheet range lookups take. Only Sum counts as a calculated
 * formula.
 */
using System;
using Kingdee.BOS.ExcelPrint.Core;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 公式扩展类
    /// </summary>
    static class FormulaStringExtend
    {

        private const string SUM = "Sum";
        private const string PHONETIC = "Phonetic";

        /// <summary>
        /// 是计算的公式
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsCalcFormula(this string str)
        {
            // Phonetic is left out, so a lone Phonetic expression is still resolved piece by piece
            // in CellFormula.Calculate.
            return str.IsSumFormula();
        }


        #region Sum函数
        /// <summary>
        /// 是相加方法
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsSumFormula(this string str)
        {
            return str.IsFormula(SUM);
        }

        /// <summary>
        /// 是拼音方法
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsPhonetic(this string str)
        {
            return str.IsFormula(PHONETIC);
        }

        /// <summary>
        /// A '(' is appended to the name when missing, so "Sum" rejects "Summary(...)". Leading and
        /// trailing spaces are ignored for the prefix, but the ')' test runs on the untrimmed
        /// string, so "Sum(A1) " fails.
        /// </summary>
        static bool IsFormula(this string value, string formulaStart)
        {
            formulaStart = formulaStart.Trim();
            if (!formulaStart.EndsWith("("))
            {
                formulaStart += "(";
            }
            return value.Trim().IgnoreCaseStartsWith(formulaStart) && value.EndsWith(")");
        }

        static bool IgnoreCaseStartsWith(this string str, string value)
        {
            return str.StartsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取SUM公式的区域，这里需要处理这三种情况=Sum(D8:D14,F8)，=Sum(D8:F8)，=Sum(D8)
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static string GetSumCellRang(this string formula)
        {
            return formula.GetCellRang(FormulaStringExtend.SUM);
        }

        /// <summary>
        /// 获取Phonetic公式的区域
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static string GetPhoneticCellRang(this string formula)
        {
            return formula.GetCellRang(FormulaStringExtend.PHONETIC);
        }

        /// <summary>
        /// 获取公式的区域，这里需要处理这三种情况=Sum(D8:D14,F8)，=Sum(D8:F8)，=Sum(D8)
        /// </summary>
        /// <param name="str"></param>
        /// <param name="formulaFlag"></param>
        /// <returns></returns>
        static string GetCellRang(this string str, string formulaFlag)
        {
            // Every case-insensitive occurrence of the name and every parenthesis is removed, not
            // only the outer ones. Example: "Sum(D8:D14,F8)" becomes "D8:D14,F8".
            string r = System.Text.RegularExpressions.Regex.Replace(str, formulaFlag, "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = r.Replace("(", "");
            r = r.Replace(")", "");
            return r;
        }


        #endregion

    }
}
