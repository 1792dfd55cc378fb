/*
 * Repeats a block of template rows, from a start flag row to an end flag row, once per child
 * formatter. For each child but the last, the block is copied through SheetAdapter.CopyRows while
 * the shared action formats the current block. The last child formats the remaining block in
 * place. Optional steps in each pass remove flag rows and add a page break between blocks.
 * FormatExistFlagRow chooses which flag rows go and collects the template's pictures before
 * formatting.
 */
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend.DataInfo;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    /// 指定区域的格式化输出
    /// </summary>
    public class RepeaterFormatter : IFormatter
    {
        private int _startRowIndex;
        private int _endRowIndex;
        private List<IFormatter> _formatters;
        /// <summary>
        /// Set only by FormatAndAddRowBreak and never cleared on this instance.
        /// </summary>
        private bool _addRowBreak;
        /// <summary>
        /// True from the constructor, so a plain Format call removes the start and end rows of each
        /// block. FormatExistFlagRow replaces it with its own argument, which is false by default.
        /// </summary>
        private bool _needRemoveGroupFlagRow;
        private bool _needRemoveCopyFlagRow;
        /// <summary>
        /// 格式化器列表
        /// </summary>
        public List<IFormatter> Formatters
        {
            get { return _formatters; }
        }

        public int StartRowIndex
        {
            get { return _startRowIndex; }
        }

        public int EndRowIndex
        {
            get { return _endRowIndex; }
        }

        /// <summary>
        /// 重复器格式化器
        /// </summary>
        /// <param name="start">开始行标识</param>
        /// <param name="end">结束行标识</param>
        /// <param name="formatters">格式化器</param>
        public RepeaterFormatter(int start, int end, List<IFormatter> formatters)
        {
            _startRowIndex = start;
            _endRowIndex = end;
            _formatters = formatters;
            _addRowBreak = false;
            _needRemoveGroupFlagRow = true;
            _needRemoveCopyFlagRow = false;
        }

        public void Format(SheetAdapter adapter)
        {
            // With no children nothing is repeated, but the start and end rows are still removed
            // when group flag rows are to be dropped. Removing the start row first lowers the
            // adapter offset, so the end index still maps to the intended row.
            if (_formatters == null || _formatters.Count == 0)
            {
                if (_needRemoveGroupFlagRow)
                {
                    adapter.RemoveRow(_startRowIndex);
                    adapter.RemoveRow(_endRowIndex);
                }
                return;
            }
            // The action is built once. The lambda captures the single for-loop variable i, so
            // each call formats _formatters[i] for the current pass, not the first one.
            Action action = null;
            // 对于列表数据，有N个格式化器，就会循环N次
            // 如果只有两个格式化器，一次循环时向下copy表格（一个表格），然后格式化第一个表格数据
            // 二次循环时格式第二个（一定要注意跳过行的操作）
            for (int i = 0; i < _formatters.Count; i++)
            {
                if (action == null)
                {
                    action = () =>
                    {
                        // 格式化输出
                        if (_needRemoveCopyFlagRow)
                        {
                            // 删除copy标识行（）
                            adapter.RemoveRow(_startRowIndex);
                        }
                        if (_needRemoveGroupFlagRow)
                        {
                            // 删除组标识行
                            adapter.RemoveRow(_startRowIndex);
                        }
                        // Start rows are removed before the child formats and end rows after, each
                        // removal moving the adapter offset. Take block rows 5 to 8 with group
                        // flags removed: if each removal drops one row, the offset goes to -2. A
                        // following CopyRows returning 4 lifts it to +2, so the next pass reads
                        // row 5 as sheet row 7.
                        _formatters[i].Format(adapter);
                        if (_needRemoveGroupFlagRow)
                        {
                            // 删除组标识行
                            adapter.RemoveRow(_endRowIndex);
                        }
                        if (_needRemoveCopyFlagRow)
                        {
                            // 删除copy标识行（）
                            adapter.RemoveRow(_endRowIndex);
                        }
                        // No break follows the last block, so breaks fall only between repeated
                        // blocks.
                        if ((i < _formatters.Count - 1) && (_addRowBreak))
                        {
                            // 添加行中断
                            adapter.AddRowBreak(_endRowIndex);
                        }
                    };
                }

                if (i < _formatters.Count - 1)
                {
                    // Turns on the adapter's tail-row correction before the block is copied.
                    adapter.NeedSkewTail = true;
                    // The action runs inside CopyRows after the copy and before the offset grows
                    // by the copied length. The next pass therefore addresses rows that much
                    // further down.
                    adapter.CopyRows(_startRowIndex, _endRowIndex, action);
                    adapter.FirstTemp = false;// 表格已经copy打印，不能再输出第一个模板，因此FirstTemp为false
                }
                else
                {
                    action();
                    adapter.FirstTemp = false;// 表格已经copy打印，不能再输出第一个模板，因此FirstTemp为false
                }
            }
        }

        /// <summary>
        /// “格式化并且添加分页”操作用来处理重复器中的内容需要分页打印的情况
        /// </summary>
        /// <param name="ad"></param>
        public void FormatAndAddRowBreak(SheetAdapter ad, bool needRemoveCopyFlagRow = false, bool needRemoveGroupFlagRow = false)
        {
            // Enables page breaks between repeated blocks for this instance, then formats exactly
            // as FormatExistFlagRow does.
            _addRowBreak = true;
            FormatExistFlagRow(ad, needRemoveCopyFlagRow, needRemoveGroupFlagRow);
        }

        /// <summary>
        /// “格式化”操作进行格式化
        /// </summary>
        /// <param name="ad"></param>
        public void FormatExistFlagRow(SheetAdapter ad, bool needRemoveCopyFlagRow = false, bool needRemoveGroupFlagRow = false)
        {
            // These override the constructor's defaults. Both default to false here, so unlike a
            // plain Format call, no flag rows are removed unless requested.
            _needRemoveCopyFlagRow = needRemoveCopyFlagRow;
            _needRemoveGroupFlagRow = needRemoveGroupFlagRow;
            // Pictures from the start row to one past the end row are collected before formatting
            // moves rows. Afterwards, each one is passed to ResetPicture with 0 and the row after
            // the sheet's actual last row.
            var pictures = ad.Sheet.GetAllPictureInfos(_startRowIndex, _endRowIndex + 1, null, null);

            Format(ad);

            foreach (var p in pictures)
            {
                ad.Sheet.ResetPicture(p, 0, ad.Sheet.GetActualLastRowNum() + 1);
            }
        }
    }
}
