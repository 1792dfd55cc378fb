namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    /// <summary>
    /// Chooses what separates one printed page from the next.
    /// </summary>
    public enum PagingDivider
    {
        /// <summary>
        /// 空行
        /// </summary>
        EmptyRow,
        /// <summary>
        /// 分页符
        /// </summary>
        RowBreak
    }
}
