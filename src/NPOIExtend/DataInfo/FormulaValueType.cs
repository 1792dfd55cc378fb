namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 公式结果字符串类型
    /// </summary>
    public enum FormulaValueType
    {
        /// <summary>
        /// 结果即公式结果值（没有双引号）
        /// </summary>
        Formula = 0,
        /// <summary>
        /// 结果即公式,但需要展示为字符串
        /// 编码更多的是需要展示字符串值
        /// </summary>
        String = 1
    }
}
