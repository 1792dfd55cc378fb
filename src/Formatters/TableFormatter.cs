/*
 * Fills one template row per data item, copying the row for every item but the last so the list
 * grows downward. In each pass a CellFormatter is built for every cell parameter with the loader's
 * value for the current item. The value is written through the adapter, so the row offset selects
 * the right copy. An empty data source removes the template row. AfterFormatter runs at the end,
 * even when there are no cell parameters.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    public class TableFormatter<TCellInfo, TData> : IFormatter
        where TCellInfo : CellInfo
    {
        private int _templateRowIndex;
        private List<TCellInfo> _cellParameters;
        private IList<TData> _dataSource;
        private Func<TCellInfo, TData, CellValueInfo> _loadCellValueFunc;
        /// <summary>
        /// Optional hook called with this formatter and the adapter when formatting ends, so
        /// follow-up work sees the adapter's final offsets.
        /// </summary>
        public Action<TableFormatter<TCellInfo, TData>, SheetAdapter> AfterFormatter;

        public int TemplateRowIndex
        {
            get { return _templateRowIndex; }
        }

        public List<TCellInfo> CellParameters
        {
            get { return _cellParameters; }
        }

        public IList<TData> DataSource
        {
            get { return _dataSource; }
        }

        public TableFormatter(int firstRowIndex, List<TCellInfo> parameters, IList<TData> dataSource,
            Func<TCellInfo, TData, CellValueInfo> loadCellValueFunc)
        {
            _templateRowIndex = firstRowIndex;
            _cellParameters = parameters;
            _dataSource = dataSource;
            _loadCellValueFunc = loadCellValueFunc;
        }

        public void Format(SheetAdapter adapter)
        {
            if (_cellParameters == null || _cellParameters.Count == 0)
            {
                // 当没有对应的单元格信息时，不执行格式化操作，但可以触发格式化后操作
                this.FireAfterFormatter(adapter);
                return;
            }
            // Without data the template row is removed, which moves later rows up through the
            // adapter offset.
            if (_dataSource == null || _dataSource.Count == 0)
            {
                //移除模板行
                adapter.RemoveRow(_templateRowIndex);
            }
            else
            {
                // Built once; the lambda captures the shared loop variable i, so each call loads
                // values from _dataSource[i] for the current pass.
                Action action = null;
                for (int i = 0; i < _dataSource.Count; i++)
                {
                    if (action == null)
                    {
                        action = () =>
                        {
                            foreach (var cell in _cellParameters)
                            {
                                var singleCellParameter = cell;
                                CellFormatter cf = new CellFormatter(singleCellParameter, _loadCellValueFunc(singleCellParameter, _dataSource[i]));
                                cf.Format(adapter);
                            }
                        };
                    }

                    // 如果数据条数大于一条，就按照数据条数复制模板行（启用复制模板位置的格式化器）
                    if (i < _dataSource.Count - 1)
                    {
                        // CopyRow runs the action before raising the offset, so item i is written
                        // at the template row's current position and the next item lands one span
                        // lower. With template row 7, three items and spans of 1, the items go to
                        // rows 7, 8 and 9.
                        adapter.CopyRow(_templateRowIndex, action);
                    }
                    else
                    {
                        action();
                    }
                }
            }
            this.FireAfterFormatter(adapter);
        }

        // 在执行格式化后操作
        private void FireAfterFormatter(SheetAdapter adapter)
        {
            if (AfterFormatter != null)
            {
                AfterFormatter(this, adapter);
            }
        }

        // 克隆一个对象，但不能复制数据集
        public TableFormatter<TCellInfo, TData> CloneWithoutData()
        {
            // The clone shares the cell parameter list and the loader but has no data, so
            // formatting it without further setup removes the template row.
            return new TableFormatter<TCellInfo, TData>(this._templateRowIndex, this._cellParameters, null, this._loadCellValueFunc);
        }
    }
}
