namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 单元格的跨度信息
    /// </summary>
    public class CellSpan
    {
        /// <summary>
        /// 行跨度
        /// </summary>
        public int RowSpan { get; set; }
        /// <summary>
        /// 列跨度
        /// </summary>
        public int ColSpan { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="rowSpan">行跨度</param>
        /// <param name="colSpan">列跨度</param>
        public CellSpan(int rowSpan, int colSpan)
        {
            // No range check is done. Zero or negative spans are stored as given.
            RowSpan = rowSpan;
            ColSpan = colSpan;
        }
    }
}
