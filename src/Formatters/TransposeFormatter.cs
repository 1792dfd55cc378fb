/*
 * Spreads one template cell horizontally along its row, giving each data item its own column, or
 * its own block of columns when the template cell starts a merged region. The template cell and
 * its merged region are copied rightward before values are written, so every item inherits the
 * template's formatting. With an empty or null data list, the template cell and every cell of its
 * merged region are removed instead.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    public class TransposeFormatter<TCellInfo, TData> : IFormatter
        where TCellInfo:CellInfo
    {
        private List<TCellInfo> _colParameters;
        private IList<TData> _dataSource;
        private Func<TCellInfo, TData, CellValueInfo> _loadCellValueFunc;

        public TransposeFormatter(TCellInfo colParameter, IList<TData> dataSource,
            Func<TCellInfo, TData, CellValueInfo> loadCellValueFunc)
            :this(new List<TCellInfo>() { colParameter },dataSource,loadCellValueFunc)
        {
        }

        public TransposeFormatter(List<TCellInfo> colParameters, IList<TData> dataSource, 
            Func<TCellInfo, TData, CellValueInfo> loadCellValueFunc)
        {
            _colParameters = colParameters;
            _dataSource = dataSource;
            _loadCellValueFunc = loadCellValueFunc;
        }

        public void Format(SheetAdapter adapter)
        {
            if (_colParameters == null || _colParameters.FirstOrDefault()==null)
            {
                return;
            }
            var firstCellParam = _colParameters.First();
            // Only parameters at the same row and column as the first are kept. The filtered list
            // replaces the field, so a later call to Format works on this reduced list.
            _colParameters = _colParameters.Where(c => c.RowIndex == firstCellParam.RowIndex 
                && c.ColumnIndex == firstCellParam.ColumnIndex).ToList();
            if (_colParameters.Count == 0)
            {
                return;
            }

            if (_dataSource == null || _dataSource.Count == 0)
            {
                // 因无数据而移除之前的所有单元格
                var row = adapter.GetRow(firstCellParam.RowIndex);
                var cell = row.GetCell(firstCellParam.ColumnIndex);
                if (cell != null)
                {
                    row.RemoveCell(cell);
                }
                //获得合并区域
                var rowNum = row.RowNum;
                // Only the first merged region overlapping the template cell is cleared.
                var mergeInfo = adapter.Sheet.GetMergedRegionInfos(rowNum, rowNum, firstCellParam.ColumnIndex, firstCellParam.ColumnIndex)
                    .FirstOrDefault();
                if (mergeInfo != null)
                {
                    //把合并区域全部删除
                    for (int i = mergeInfo.FirstRow; i <= mergeInfo.LastRow; i++)
                    {
                        var newRow = adapter.Sheet.GetRow(i);
                        if (newRow != null)
                        {
                            for (int j = mergeInfo.FirstCol; j <= mergeInfo.LastCol; j++)
                            {
                                var mergeInfoCell = newRow.GetCell(j);
                                if (mergeInfoCell != null)
                                {
                                    newRow.RemoveCell(mergeInfoCell);
                                }
                            }
                        }
                    }
                }
                return;
            }

            // This is the row holding the template cell, and all items are written into this one
            // row.
            var dataCell = adapter.GetRow(firstCellParam.RowIndex);

            var cellOffset = 1;

            var mergeInfos = adapter.Sheet.GetMergedRegionInfos(dataCell.RowNum, dataCell.RowNum, firstCellParam.ColumnIndex, firstCellParam.ColumnIndex);
            Predicate<MergedRegionInfo> procidate = r => r.FirstCol == firstCellParam.ColumnIndex;
            var mergedInfo = mergeInfos.FindAll(procidate).FirstOrDefault();
            if (mergedInfo != null)
            {
                // The step between items is the width of a merged region starting at the template
                // column. For example, a region over columns 3 to 5 gives 1 + 5 - 3 = 3, so items
                // land in columns 3, 6 and 9.
                cellOffset += mergedInfo.LastCol - mergedInfo.FirstCol;
            }

            for (int i = 0; i < _dataSource.Count; i++)
            {
                var colIndex = cellOffset * i + firstCellParam.ColumnIndex;

                // copy data cell
                if (i < _dataSource.Count - 1)
                {
                    // The copy is made before this item's value is written. The source therefore
                    // still holds the template content, and the next column receives the
                    // template's style and merge rather than this item's value.
                    var nextColIndex = cellOffset * (i + 1) + firstCellParam.ColumnIndex;
                    var sourceCell = dataCell.GetCell(colIndex);
                    var nextCell = dataCell.GetOrCreateCell(nextColIndex);

                    nextCell.Copy(sourceCell);
                    //MergeInfo
                    nextCell.CopyMergedRegion(mergedInfo);
                }

                foreach (var colParam in _colParameters)
                {
                    // Every parameter writes into the same cell, so when several remain, the last
                    // one's value is what stays.
                    dataCell.GetOrCreateCell(colIndex).SetValue(_loadCellValueFunc(colParam, _dataSource[i]));
                }
            }
        }

    }
}
