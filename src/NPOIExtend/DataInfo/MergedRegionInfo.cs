using System;
using Kingdee.BOS.ExcelPrint.Core;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo
{
    /// <summary>
    /// 合并的单元格区域信息
    /// </summary>
	public class MergedRegionInfo
	{
		/// <summary>
        /// 索引值
        /// </summary>
		public int Index{ get; set;}

		/// <summary>
        /// 首行
        /// </summary>
		public int FirstRow{get;set;}

		/// <summary>
        /// 最后一行
        /// </summary>
		public int LastRow{get;set;}

		/// <summary>
        /// 首列
        /// </summary>
        public int FirstCol{get;set;}

		/// <summary>
        /// 最后一列
        /// </summary>
		public int LastCol{get;set;}

        /// <summary>
        /// 合并区域信息
        /// </summary>
        /// <param name="index">索引值</param>
        /// <param name="firstRow">首行</param>
        /// <param name="lastRow">最后一行</param>
        /// <param name="firstCol">首列</param>
        /// <param name="lastCol">最后一列</param>
		public MergedRegionInfo(int index, int firstRow, int lastRow, int firstCol, int lastCol)
		{
			// Index is set only by this constructor. The overload without it leaves Index at 0.
			this.Index = index;
			this.FirstRow = firstRow;
			this.LastRow = lastRow;
			this.FirstCol = firstCol;
			this.LastCol = lastCol;
		}

        /// <summary>
        /// 合并区域信息
        /// </summary>
        /// <param name="firstRow">首行</param>
        /// <param name="lastRow">最后一行</param>
        /// <param name="firstCol">首列</param>
        /// <param name="lastCol">最后一列</param>
        public MergedRegionInfo(int firstRow, int lastRow, int firstCol, int lastCol)
        {
            // Index stays 0 here.
            this.FirstRow = firstRow;
            this.LastRow = lastRow;
            this.FirstCol = firstCol;
            this.LastCol = lastCol;
        }
	}
}
