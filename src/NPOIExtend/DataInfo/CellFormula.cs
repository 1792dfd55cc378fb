/*
 * Works out what a configured cell expression should become when printed: either one joined text
 * value or a formula string to keep. Calculate splits the expression on '&', glues back pieces
 * that fall inside quoted text, and wraps each piece in a child CellFormula that shares the
 * parent's cell. Each child classifies itself in InnerCalculate: Sum and Phonetic ranges, numbers
 * and quoted text resolve to text, while cell references and other expressions stay formula text.
 * If any child stays a formula, the whole expression comes back as a formula; otherwise the
 * children's texts are concatenated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 单元格的公式
    /// </summary>
    public class CellFormula
    {
        /// <summary>
        /// Splits an expression into pieces; an '&amp;' that sits inside quoted text is put back by
        /// GetSubFormulaStrings rather than treated as a split point.
        /// </summary>
        const char FORMULA_SEPARATOR = '&';

        /// <summary>
        /// The cell given here is handed on to every child built by GetSubFormulas, so children
        /// read ranges from the same sheet.
        /// </summary>
        public static CellFormula Create(NPOI.SS.UserModel.ICell cell, string str, FormulaType type = FormulaType.Default)
        {
            return new CellFormula { Cell = cell, FormulaString = str, Type = type };
        }

        /// <summary>
        /// 配置的公式
        /// </summary>
        public string FormulaString { get; set; }

        /// <summary>
        /// 连接的表达式的类型
        /// </summary>
        public FormulaType Type { get; set; }

        /// <summary>
        /// 公式所在的单元格
        /// </summary>
        public NPOI.SS.UserModel.ICell Cell
        {
            get;
            set;
        }

        /// <summary>
        /// 公式所在的工作表对象
        /// </summary>
        NPOI.SS.UserModel.ISheet Sheet
        {
            // Requires Cell to be set, since the reference, range and evaluator steps all reach
            // the sheet through it.
            get { return this.Cell.Sheet; }
        }

        /// <summary>
        /// 单元格的真正的值
        /// </summary>
        string RealValue
        {
            // Holds the resolved text (sum, joined text, number) or the formula text itself; it
            // stays null when InnerCalculate sets nothing, and string.Join then writes it as
            // empty.
            get;
            set;
        }


        /// <summary>
        /// 公式的值类型
        /// </summary>
        FormulaValueType ValueType
        {
            // Set only by InnerCalculate and its helpers; a child that is never calculated keeps
            // the enum's default value.
            get;
            set;
        }

        #region method

        /// <summary>
        /// 公式的计算
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valueType"></param>
        public void Calculate(out string value, out FormulaValueType valueType)
        {
            // Any exception while splitting or resolving is reported as a Formula result with a
            // null value, so callers have to handle a null value.
            try
            {
                List<CellFormula> subFormulas = GetSubFormulas(FormulaString);
                // A lone Sum expression skips InnerCalculate, so no child is resolved and the
                // branch below depends only on the children's default ValueType.
                if (!(subFormulas.Count == 1 && subFormulas[0].FormulaString.IsCalcFormula()))
                {
                    subFormulas.ForEach(f => f.InnerCalculate());
                }
                string separator = string.Empty;
                // One unresolved piece is enough to return the whole expression as a formula,
                // rejoined with '&' from the pieces' own text. Example: "\"No.\"&A1", when A1
                // resolves to an existing cell, comes back unchanged as Formula. An empty
                // expression gives no pieces, so it falls to the branch below and yields an empty
                // String.
                if (subFormulas.Any(f => f.ValueType == FormulaValueType.Formula))

                {
                    separator = FORMULA_SEPARATOR.ToString();
                    valueType = FormulaValueType.Formula;
                    value = string.Join(separator.ToString(), subFormulas.Select(f => f.FormulaString));
                }
                else
                {
                    valueType = FormulaValueType.String;
                    // Texts are concatenated with no separator. Example: "\"Total \"&Sum(B1:B2)",
                    // with B1 and B2 read as 2 and 3 and the Sum piece not taken as a cell
                    // reference, gives "Total 5".
                    value = string.Join(separator.ToString(), subFormulas.Select(f => f.GetStringValue()));
                }
            }
            catch (System.Exception)
            {
                valueType = FormulaValueType.Formula;
                value = null;
            }

        }


        /// <summary>
        /// 获取公式的字符串值
        /// </summary>
        /// <returns></returns>
        private string GetStringValue()
        {
            // Only a FullString piece is unquoted, recomputed from FormulaString on each call:
            // "\"abc\"" becomes "abc". Other pieces return RealValue as InnerCalculate left it,
            // which for BeginString and EndString pieces is null.
            if (this.Type == FormulaType.FullString)
            {
                this.RealValue = this.FormulaString.Substring(1);
                this.RealValue = this.RealValue.Substring(0, this.RealValue.Length - 1);
            }
            return this.RealValue;
        }


        /// <summary>
        /// 获取公式的值
        /// </summary>
        void InnerCalculate()
        {
            // Only Default pieces are resolved here; quoted pieces of every kind are just marked
            // as text and keep their quotes until GetStringValue.
            if (Type == FormulaType.Default)
            {
                NPOI.SS.Util.CellReference cellReference = SheetExtend.CreateCellReference(FormulaString);
                // A reference whose target cell is absent sets neither ValueType nor RealValue.
                if (cellReference != null)
                {
                    NPOI.SS.UserModel.ICell realCell = Sheet.GetCell(cellReference);
                    if (realCell != null)
                    {
                        SetFormulaRealValue(FormulaString);
                        return;
                    }
                }
                else
                {
                    // Checks run in the order Sum, Phonetic, number, and anything left over is
                    // kept as formula text. Example: "3.50" parses and is stored as "3.5",
                    // formatted with the current culture.
                    if (FormulaString.IsSumFormula())
                    {
                        CalcSum();
                        return;
                    }
                    if (FormulaString.IsPhonetic())
                    {
                        JoinStringValue();
                        return;
                    }
                    double v;
                    if (double.TryParse(FormulaString, out v))
                    {
                        SetStringRealValue(v.ToString());
                        return;
                    }
                    SetFormulaRealValue(FormulaString);
                }
            }
            else
            {
                this.ValueType = FormulaValueType.String;
            }
        }

        /// <summary>
        /// 追加字符
        /// </summary>
        void JoinStringValue()
        {
            // Example: "Phonetic(A1:C1)" gives the range "A1:C1", and the cells' string values are
            // appended in the order GetRangCells returns them; an empty range gives an empty
            // string.
            string rang = FormulaString.GetPhoneticCellRang();
            List<NPOI.SS.UserModel.ICell> cells = Sheet.GetRangCells(rang);
            string val = string.Empty;
            foreach (var cell in cells)
            {
                val += cell.GetStringValue();
            }
            SetStringRealValue(val);
        }

        /// <summary>
        /// 计算和
        /// </summary>
        void CalcSum()
        {
            // Example: "Sum(D8:D14,F8)" gives the range "D8:D14,F8". The total is stored as text,
            // so a Sum over no cells gives "0".
            string rang = FormulaString.GetSumCellRang();
            List<NPOI.SS.UserModel.ICell> cells = Sheet.GetRangCells(rang);
            double val = 0;
            foreach (var cell in cells)
            {
                // A cell that holds a Sum is expanded through its own Sum range instead of
                // reading its stored value. Without this, nested sums would add cached or zero
                // values. Any other formula is evaluated.
                if (cell.CellType == NPOI.SS.UserModel.CellType.Formula && cell.CellFormula.IsSumFormula())
                {
                    val += InnerSum(cell);
                }
                else if (cell.CellType == NPOI.SS.UserModel.CellType.Formula)
                {
                    val += EvaluateNumber(cell);
                }
                else
                {
                    val += cell.GetNumericCellValue(true);
                }
            }
            SetStringRealValue(val.ToString());
        }

        /// <summary>
        /// Sum cells inside the range are expanded in turn, and other formula cells evaluated. The
        /// depth is checked before each deeper level, up to a limit of 100, which stops cyclic
        /// references from recursing forever.
        /// </summary>
        double InnerSum(NPOI.SS.UserModel.ICell cell, int depth = 1)
        {
            string rang = cell.CellFormula.GetSumCellRang();
            List<NPOI.SS.UserModel.ICell> cells = Sheet.GetRangCells(rang);
            double val = 0;
            foreach (var c in cells)
            {
                if (c.CellType == NPOI.SS.UserModel.CellType.Formula && c.CellFormula.IsSumFormula())
                {
                    // The limit check works on a copy, so this level's depth stays the same for
                    // the sibling Sum cells that come later in the loop.
                    int nextDepth = depth;
                    Kingdee.BOS.Util.RecursionLimitUtils.Run(ref nextDepth, 100, "CellFormula.InnerSum", null);
                    val += InnerSum(c, nextDepth);
                }
                else if (c.CellType == NPOI.SS.UserModel.CellType.Formula)
                {
                    val += EvaluateNumber(c);
                }
                else
                {
                    val += c.GetNumericCellValue(true);
                }
            }
            return val;
        }

        /// <summary>
        /// The number a formula other than Sum gives, or 0 when it gives no number.
        /// </summary>
        double EvaluateNumber(NPOI.SS.UserModel.ICell cell)
        {
            // A new evaluator is built from the sheet's workbook on every call. A null result or
            // any non-numeric result counts as 0.
            var value = Sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator().Evaluate(cell);
            return value != null && value.CellType == NPOI.SS.UserModel.CellType.Numeric ? value.NumberValue : 0;
        }

        /// <summary>
        /// 设置字符串固定值
        /// </summary>
        /// <param name="value"></param>
        private void SetStringRealValue(string value)
        {
            this.ValueType = FormulaValueType.String;
            this.RealValue = value;
        }

        void SetFormulaRealValue(string value)
        {
            this.ValueType = FormulaValueType.Formula;
            this.RealValue = value;
        }


        /// <summary>
        /// 所有的子公式
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        List<string> GetSubFormulaStrings(string formula)
        {
            // Splitting on '&' alone would break quoted text that contains '&', so pieces are
            // glued back while inside a quote. Example: "\"A&B\"" splits into "\"A" (BeginString)
            // and "B\"" (EndString); the second is appended to the first with '&', giving the
            // single piece "\"A&B\"". Blank input gives no pieces.
            List<string> subStrings = new List<string>();
            if (string.IsNullOrWhiteSpace(formula))
            {
                return subStrings;
            }

            //这里拆分&
            var strs = formula.Split(FORMULA_SEPARATOR).ToList();
            List<CellFormula> cfs = GetSubFormulas(strs);
            bool isInnerString = false;
            foreach (var cf in cfs)
            {
                var fs = cf.FormulaString;
                var fsType = cf.Type;
                // Example: "\"&\"" splits into two lone quotes; the first opens text, the second
                // is appended to it and closes it, giving "\"&\"".
                if (isInnerString && subStrings.Count > 0)
                {
                    subStrings[subStrings.Count - 1] = string.Format("{0}{1}{2}", subStrings.Last(), FORMULA_SEPARATOR, fs);
                }
                else
                {
                    subStrings.Add(fs);
                }

                // A lone quote closes the text it stands in, and opens one elsewhere.
                if (fsType == FormulaType.BeginString && !(isInnerString && fs == "\""))
                {
                    isInnerString = true;
                }
                else if (fsType == FormulaType.EndString || fs == "\"")
                {
                    isInnerString = false;
                }
            }
            return subStrings;
        }

        /// <summary>
        /// 获取公式对象
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        List<CellFormula> GetSubFormulas(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula))
            {
                return new List<CellFormula>();
            }

            // The rejoined strings are classified again, so a glued piece such as "\"A&B\"" now
            // counts as FullString rather than BeginString.
            var strs = GetSubFormulaStrings(formula);
            return GetSubFormulas(strs);
        }
        /// <summary>
        /// 公式对象
        /// </summary>
        /// <param name="strs"></param>
        /// <returns></returns>
        List<CellFormula> GetSubFormulas(List<string> strs)
        {
            if (strs == null || strs.Count <= 0)
            {
                return new List<CellFormula>();
            }

            // Each child gets this formula's cell, so Sheet works for the children as well.
            List<CellFormula> cfs = strs.Select(s => Create(this.Cell, s, GetFormulaStringType(s))).ToList();
            return cfs;
        }


        /// <summary>
        /// 获取公式的类型
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        FormulaType GetFormulaStringType(string s)
        {
            // Null counts as Default. Examples: "\"x\"" is FullString, "\"x" is BeginString, "x\""
            // is EndString and "x" is Default.
            if (s == null)
            {
                return FormulaType.Default;
            }

            string strFlag = "\"";
            // Quoted text counts as FullString. A lone quote character only opens or closes a
            // text, so it counts as BeginString.
            if (s.Length > 1 && s.StartsWith(strFlag) && s.EndsWith(strFlag))
            {
                return FormulaType.FullString;
            }
            if (s.StartsWith(strFlag))
            {
                return FormulaType.BeginString;
            }
            if (s.EndsWith(strFlag))
            {
                return FormulaType.EndString;
            }
            return FormulaType.Default;
        }

        #endregion

    }
}
