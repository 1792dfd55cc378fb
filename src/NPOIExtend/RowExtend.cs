using NPOI.SS.UserModel;
using NPOI.Util;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend
{
    public static class RowExtend
    {
        /// <summary>
        /// 获取或创建Cell
        /// </summary>
        /// <param name="row"></param>
        /// <param name="colIndex"></param>
        /// <returns></returns>
        public static ICell GetOrCreateCell(this IRow row, int colIndex)
        {
            ICell cell = row.GetCell(colIndex);
            if (cell == null)
            {
                cell = row.CreateCell(colIndex);
            }
            return cell;
        }

        /// <summary>
        /// 获取行高（像素值）
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static double GetRowHeightInPixels(this IRow row)
        {
            // A row that was never created has no sheet to ask, so it gets the standard height
            // of 15 pt.
            double heightInPoints = row == null ? 15 : row.HeightInPoints;
            // Points are converted to EMU and then to pixels. For example, 15 pt is 190500 EMU,
            // which divided by 9525 EMU per pixel gives 20 px.
            return Units.ToEMU(heightInPoints) / (Units.EMU_PER_PIXEL);
        }

        /// <summary>
        /// 获取行高（像素值:Int）
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static int GetRowHeightPixels(this IRow row)
        {
            // Floors the value, so for example 20.9 px becomes 20.
            return (int)System.Math.Floor(row.GetRowHeightInPixels());
        }

        /// <summary>
        /// 获取最后一个不为空的单元格的索引
        /// </summary>
        public static int GetLastNotEmptyCellNum(this NPOI.SS.UserModel.IRow row)
        {
            var cell = row.GetLastNotEmptyCell();
            if (cell != null)
            {
                // Returns a 1-based count of columns up to the last non-blank cell, for example 3
                // when column index 2 is the last. A row with no such cell returns 1, never 0.
                return cell.ColumnIndex + 1;
            }
            return 1;
        }

        /// <summary>
        /// 获取最后一个不为空的单元格
        /// </summary>
        public static ICell GetLastNotEmptyCell(this NPOI.SS.UserModel.IRow row)
        {
            if (row != null)
            {
                int count = row.LastCellNum;
                // Scans from the right. LastCellNum is one past the last index and is -1 for a row
                // with no cells, so such a row is skipped by the loop.
                while (count > 0)
                {
                    var cell = row.GetCell(count - 1);
                    // A cell whose string value is only whitespace counts as empty.
                    if (cell == null || string.IsNullOrWhiteSpace(cell.GetStringValue()))
                    {
                        count--;
                    }
                    else
                    {
                        return cell;
                    }
                }
            }
            return null;
        }
    }
}
