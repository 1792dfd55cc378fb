/*
 * Keeps a running row offset so formatters can go on addressing rows by template index while rows
 * are copied and removed. RemoveRow lowers the offset by the number of rows the sheet reports
 * removed. CopyRow and CopyRows run their format action first and then raise the offset by the
 * copied length. Whenever a copy range is set, GetRow also treats rows above and below it
 * specially, according to FirstTemp and NeedSkewTail. For the offset to stay correct, every row
 * change on the sheet should go through this one adapter, in order.
 */
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    /// 针对表格进行的操作（如：行的删除，复制）的封装
    /// 目的是计算好行索引（因为行的删除和复制会导致行索引不准确）
    /// 以使表格格式化器能够按预先定义的行索引格式化出正确的行
    /// </summary>
    public class SheetAdapter
    {
        /// <summary>
        /// Net rows inserted minus rows removed so far, added to every template index. After one
        /// 2-row copy and one 1-row removal, template row 7 maps to sheet row 8.
        /// </summary>
        private int _rowIndexAccumulation;

        /// <summary>
        /// -1 means no copy range; GetRow applies its range rules only when both ends are set.
        /// </summary>
        private int _copyBeginIndex = -1;
        private int _copyEndIndex = -1;
        private bool _firstTemp = true;
        private bool _needSkewTail;

        /// <summary>
        /// 复制的开始行号
        /// </summary>
        public int CopyBeginIndex
        {
            get { return _copyBeginIndex; }
            set { _copyBeginIndex = value; }
        }

        /// <summary>
        /// 复制的结束行号
        /// </summary>
        public int CopyEndIndex
        {
            get { return _copyEndIndex; }
            set { _copyEndIndex = value; }
        }

        /// <summary>
        /// 是否输出第一个模板
        /// 如：货品头有两行（行索引1-2），其后有2条货品明细，使用明细格式化器时复制2-4行的模板
        /// 包含第一个模板的复制结果如下（+表示第一个模板的复制）：
        /// + 1
        /// + 2
        ///   3
        ///   4
        ///   1
        ///   2
        ///   3
        ///   4
        /// 不包含第一个模板的复制结果如下（-表示第一个模板的复制）：
        /// - 1
        /// - 2
        ///   3
        ///   4
        ///   1
        ///   2
        ///   3
        ///   4
        /// </summary>
        public bool FirstTemp
        {
            get { return _firstTemp; }
            set { _firstTemp = value; }
        }

        /// <summary>
        /// 是否修正表尾行的索引
        /// 如：有货品头表头格式表尾按货品明细展开，需要修正表尾的索引号
        ///    货品明细格式为3-4，总共有2条货品明细，则行的增加量为4个，因此需要将表尾的行索引增加4
        /// </summary>
        public bool NeedSkewTail
        {
            get { return _needSkewTail; }
            set { _needSkewTail = true; }
        }

        public ISheet Sheet { get; private set; }

        public SheetAdapter(ISheet sheet)
        {
            this.Sheet = sheet;
        }

        private int GetCurrentRow(int rowIndex)
        {
            return rowIndex + _rowIndexAccumulation;
        }

        private void ChangeCurrentRow(int span)
        {
            _rowIndexAccumulation += span;
        }

        /// <summary>
        /// 获取一行Excel数据（已经根据表格复制等操作修正后的行号）
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        public IRow GetRow(int rowIndex)
        {
            // Example with copy range 3 to 4, offset 4, and FirstTemp and NeedSkewTail on. Row 3
            // maps to 7. Row 1 stays 1, since rows above the range skip the offset. Row 6 becomes
            // 6 + 2 = 8 and then 12. With FirstTemp off, rows outside the range return null.
            if (_copyBeginIndex != -1 && _copyEndIndex != -1)
            {
                if (_copyBeginIndex <= rowIndex && _copyEndIndex >= rowIndex)
                {
                    return Sheet.GetRow(GetCurrentRow(rowIndex));
                }
                else
                {
                    if (this.FirstTemp)
                    {
                        // 第一个模板的位置在被复制的行的上部
                        if (rowIndex < _copyBeginIndex)
                        {
                            return Sheet.GetRow(rowIndex);
                        }
                        // 第一个模板的位置在被复制的行的下部
                        else if (rowIndex > _copyEndIndex)
                        {
                            if (this.NeedSkewTail)
                            {
                                rowIndex += _copyEndIndex - _copyBeginIndex + 1;
                            }
                            return Sheet.GetRow(GetCurrentRow(rowIndex));
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return Sheet.GetRow(GetCurrentRow(rowIndex));
        }

        /// <summary>
        /// 删除制定行的数据
        /// </summary>
        /// <param name="rowIndex"></param>
        public void RemoveRow(int rowIndex)
        {
            // The sheet extension reports how many rows it removed, and the offset drops by that
            // count so later indexes reach the rows that moved up.
            var length = Sheet.RemoveRow(GetCurrentRow(rowIndex));
            ChangeCurrentRow(-length);
        }

        /// <summary>
        /// 拷贝一行
        /// </summary>
        /// <param name="rowIndex">复制操作前的行号</param>
        /// <param name="formatAction"></param>
        public void CopyRow(int rowIndex, Action formatAction)
        {
            // The action runs before the offset changes, so it writes at the current position;
            // only afterwards do later indexes move down by the copied span.
            var span = Sheet.CopyRow(GetCurrentRow(rowIndex));
            formatAction();
            ChangeCurrentRow(span);
        }

        /// <summary>
        /// 拷贝多行
        /// </summary>
        /// <param name="startRowIndex"></param>
        /// <param name="endRowIndex"></param>
        /// <param name="action"></param>
        public void CopyRows(int startRowIndex, int endRowIndex, Action formatAction)
        {
            // Indexes are turned into sheet rows first, and conditional formatting is adjusted
            // with those rows before the action runs.
            startRowIndex = GetCurrentRow(startRowIndex);
            endRowIndex = GetCurrentRow(endRowIndex);
            var length = Sheet.CopyRows(startRowIndex, endRowIndex);
            ChangeRuleRange(Sheet, startRowIndex, endRowIndex);
            formatAction();
            ChangeCurrentRow(length);
        }

        /// <summary>
        /// 添加行中断
        /// </summary>
        /// <param name="endRowIndex"></param>
        public void AddRowBreak(int endRowIndex)
        {
            endRowIndex = GetCurrentRow(endRowIndex);
            // Excel ignores manual page breaks while fit-to-page scaling is on, so scaling is
            // switched off before the break is set at the block's end row, translated to its
            // current sheet position.
            Sheet.FitToPage = false;
            Sheet.SetRowBreak(endRowIndex);
        }


        //NOPI操作建筑条件格式时：
        //xlsm的数据复制行后需要修改新增行、复制的行的区域单元格绑定的条件格式
        private void ChangeRuleRange(ISheet sheet, int startRowIndex, int endRowIndex)
        {
            // For each conditional formatting, only its last range is checked. If that range lies
            // entirely inside the copied rows, a copy moved down by the block length is appended.
            // Copying sheet rows 10 to 12 with a last range of rows 10 to 11 in columns A to B
            // appends "A14:B15", because FormatAsString writes 1-based rows.
            for (int i1 = 0; i1 < sheet.SheetConditionalFormatting.NumConditionalFormattings; i1++)
            {
                int length = endRowIndex - startRowIndex + 1;
                //CF 升格到XSSF还是无法读取该对象，因此内部进行强制转型
                //这样会导致条件格式的地址具有连续性，如果条件格式A1，只对A、B列有效，但是导致行数变更的话，那么该条件格式的范围将会加将，导致实际没有绑定条件格式的区域出现条件格式表现
                var cf = (NPOI.XSSF.UserModel.XSSFConditionalFormatting)(sheet.SheetConditionalFormatting.GetConditionalFormattingAt(i1));

                //最后一个才是，前面的基本都是原先A1区域，不会显示在复制后的行数颜色，逐条件格式是A1绑定的不显示条件格式                
                var olds = (cf.GetFormattingRanges()).ToList();
                if (olds.Last().FirstRow >= startRowIndex && olds.Last().LastRow <= endRowIndex)
                {
                    CellRangeAddress address2 = new CellRangeAddress(olds.Last().FirstRow + length, olds.Last().LastRow + length, olds.Last().FirstColumn, olds.Last().LastColumn);
                    var address2str = address2.FormatAsString();

                    // sqref holds ranges separated by spaces, so the new range is added next to
                    // the existing ones.
                    cf.GetCTCf().sqref += $" { address2str}";                    
                }
            }
        }
    }
}
