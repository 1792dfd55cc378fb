namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 公式类型字符串类型
    /// </summary>
    public enum FormulaType
    {
        /// <summary>
        /// 最外包含等于
        /// </summary>
        Default = 0,
        /// <summary>
        /// 编码="XXX"
        /// </summary>
        FullString = 1,
        /// <summary>
        /// 编码前缀="XXX
        /// </summary>
        BeginString = 2,
        /// <summary>
        /// 编码后缀=XXX"
        /// </summary>
        EndString = 3
    }
}
