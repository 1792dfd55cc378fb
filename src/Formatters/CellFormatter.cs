/*
 * Holds a value prepared in advance for one cell and writes it when Format runs. The row is
 * resolved through SheetAdapter, so earlier row copies and removals are taken into account.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    /// 为指定的单元格赋值
    /// </summary>
    public class CellFormatter : IFormatter
    {
        private CellInfo _parameter;
        private CellValueInfo _value;

        public CellValueInfo CellValueInfo
        {
            get { return _value; }
        }

        public CellInfo CellInfo
        {
            get { return _parameter; }
        }

        public CellFormatter(CellInfo c, CellValueInfo v)
        {
            // The value is linked back to this cell info so that whoever holds the CellValueInfo
            // can tell which cell it belongs to. A null value is stored as is.
            _parameter = c;

            if (v != null)
            {
                v.CellInfo = _parameter;
            }

            _value = v;
        }

        public void Format(SheetAdapter adapter)
        {
            if (_parameter == null)
            {
                return;
            }
            // Negative row or column indices are skipped, as is a null row, which the adapter
            // returns outside its copy range once FirstTemp is off.
            if (_parameter.RowIndex < 0 || _parameter.ColumnIndex < 0)
            {
                return;
            }

            IRow row = adapter.GetRow(_parameter.RowIndex);
            if (row == null)
            {
                return;
            }

            row.GetCell(_parameter.ColumnIndex).SetValue(_value);
        }
    }
}
