/*
 * Writes one cell whose value is worked out only when Format runs. The stored cell info and data
 * source go to the supplied loader, and the result is written at the info's row and column. The
 * row is fetched through adapter.GetRow, so it follows any rows already copied or removed. A null
 * cell info, or a row the adapter does not return, leaves the sheet unchanged.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using NPOI.SS.UserModel;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    public class CellFormatter<TCellInfo, TData> : IFormatter where TCellInfo : CellInfo
    {
        private TCellInfo _parameter;
        private TData _dataSource;
        private Func<TCellInfo, TData, CellValueInfo> _loadCellValueFunc;

        public CellFormatter(TCellInfo c, TData dataSource, Func<TCellInfo, TData, CellValueInfo> loadCellValueFunc)
        {
            _parameter = c;
            _dataSource = dataSource;
            _loadCellValueFunc = loadCellValueFunc;
        }

        public void Format(SheetAdapter adapter)
        {
            if (_parameter == null)
            {
                return;
            }

            IRow row = adapter.GetRow(_parameter.RowIndex);

            if (row == null)
            {
                return;
            }

            var cell = row.GetCell(_parameter.ColumnIndex);
            cell.SetValue(_loadCellValueFunc(_parameter, _dataSource));
        }
    }
}
