/*
 * Turns the pages of a paged report view into DataTables and per-page value infos for Excel
 * export. Each page is loaded with failures turned into null, and its formatted entry table is
 * renamed with the page index. Its head table is built from the report titles plus page-count and
 * page-number columns. GetMoveReportDatas returns (head, entry) pairs for one batch of pages.
 * LoadCellValueInfos walks every page, splits the field infos into head and entry groups, parses
 * each page into a BillEntryValueInfo, and post-processes the list. One DataHandleHelper supplies
 * formatting, parsing and table-name prefixes to all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public class ViewDataHandler
    {
        #region【构造函数】

        /// <summary>
        /// Shared by every method here; its head and list entity keys prefix the per-page table
        /// names.
        /// </summary>
        private DataHandleHelper _dataHelper;

        public ViewDataHandler()
        {
            _dataHelper = new DataHandleHelper();
        }

        #endregion【构造函数】

        #region【报表取数】

        /// <summary>
        /// Pages are exported in batches. With eachCount 50 and handleIndex 2, start is 100 and
        /// pages 100 to 149 are returned. A start at or past the page count yields an empty list,
        /// and a non-positive eachCount is treated as 50.
        /// </summary>
        public List<Tuple<DataTable, DataTable>> GetMoveReportDatas(IMoveReportView view, int eachCount, int handleIndex)
        {
            var tuples = new List<Tuple<DataTable, DataTable>>();

            int totalPage = view.Model.ListCount;//分页导出
            eachCount = eachCount > 0 ? eachCount : 50;
            var start = eachCount * handleIndex;

            for (int curPage = start; curPage < totalPage; curPage++)
            {
                // The cast gives null when the view does not implement the service, and that null
                // is passed on to FormatTable as is.
                ISysReportViewService sysReportViewService = view as ISysReportViewService;

                // A page that fails to load comes back as null and gives an empty page.
                IReportData rptData = GetMoveReportData(view, curPage);
                DataTable dtReport = _dataHelper.FormatTable(sysReportViewService, view.Context, rptData?.DataSource);//Entry
                DataTable dtReportEntry = GetPageDataTable(dtReport, curPage);
                DataTable dtReportHead = GetPageHeadTable(view, rptData, totalPage, curPage);//Head
                var tuple = Tuple.Create<DataTable, DataTable>(dtReportHead, dtReportEntry);
                tuples.Add(tuple);

                // curPage - start + 1 counts the pages done in this batch, so the loop stops after
                // exactly eachCount pages or at the last page.
                if ((curPage - start + 1) == eachCount)
                {
                    break;
                }
            }

            return tuples;
        }

        public List<BillEntryValueInfo> LoadCellValueInfos(IMoveReportView view, List<FieldCellInfo> fieldInfos, bool merge)
        {
            var result = new List<BillEntryValueInfo>();

            if (view == null || fieldInfos.IsEmpty() == true)
            {
                //需要返回签名等附件信息
                return _dataHelper.ParseResult(result, fieldInfos, merge);
            }

            var schemeCellInfoTuple = _dataHelper.GetSchemeCellInfo(fieldInfos);//分类
            var headCellInfos = schemeCellInfoTuple.Item1;//Header
            var entryCellInfos = schemeCellInfoTuple.Item2;//Entry

            // Unlike GetMoveReportDatas, this walks every page in one call, with no batching.
            var totalPage = view.Model.ListCount;

            for (var curPage = 0; curPage < totalPage; curPage++)
            {
                ISysReportViewService sysReportViewService = view as ISysReportViewService;

                var rptData = GetMoveReportData(view, curPage);

                //Entry
                var dtReport = _dataHelper.FormatTable(sysReportViewService, view.Context, rptData?.DataSource);//格式化
                var dtReportEntry = GetPageDataTable(dtReport, curPage);

                //Head：分页页码、抬头
                var dtReportHead = GetPageHeadTable(view, rptData, totalPage, curPage);

                //Entry里面的行号从1开始，这里的Index(参数pageIndex效果等同与Row)从0开始
                var entityKey = curPage.ToString();
                // The zero-based page index serves as both the entity key and the Number of the
                // result.
                var singleResult = new BillEntryValueInfo(entityKey)
                {
                    Number = entityKey,
                };

                //Head
                var head = _dataHelper.ParsePageHeadTable(headCellInfos, dtReportHead);
                singleResult.Head.AddRange(head);

                //Entry
                var entry = _dataHelper.ParsePageDataTable(entryCellInfos, dtReportEntry);
                // Stored under the bare list entity key, without the page suffix that the
                // DataTable name carries.
                singleResult.Entry[_dataHelper.ExcelListEntityKey] = entry;

                result.Add(singleResult);
            }

            // Runs over the whole list once all pages are collected, with the merge flag deciding
            // how pages are combined.
            result = _dataHelper.ParseResult(result, fieldInfos, merge);

            return result;
        }

        #endregion【报表取数】

        #region【报表取数--输出分页排序】

        /// <summary>
        /// 加载分页的表头数据
        /// </summary>
        /// <param name="view"></param>
        /// <param name="rptData"></param>
        /// <param name="pageCount"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        private DataTable GetPageHeadTable(IMoveReportView view, IReportData rptData, int pageCount, int pageIndex)
        {
            // For example, page 3 gets the head prefix followed by "3", matching the suffix used
            // for its entry table.
            var curEntryKey = _dataHelper.ExcelHeadEntityKey + pageIndex.ToString();//当前页
            ReportTitles reportTitles = null;//数据部分表标题

            // Titles come from the loaded page when it is available. When the page failed to load,
            // the model's own titles are used, so the head is still filled.
            if (rptData != null)
            {
                reportTitles = rptData.ReportTitles;
            }
            else
            {
                reportTitles = view.Model.GetReportTitles();
            }

            var dtReportHead = new DataTable(curEntryKey);

            // Builds one row with one column per title, with values in title order.
            if (reportTitles.IsEmpty() == false)
            {
                var values = new object[reportTitles.Count];

                for (int i = 0; i < reportTitles.Count; i++)
                {
                    dtReportHead.Columns.Add(reportTitles[i].TitleKey);
                    values[i] = reportTitles[i].TitleValue;
                }

                dtReportHead.Rows.Add(values);
            }

            // The page-count and page-number columns are always added. If there were no titles, an
            // empty row is created so that row 0 exists.
            var ccPageCount = dtReportHead.Columns.Add("FEPPageCount");
            var ccCurPageNumber = dtReportHead.Columns.Add("FEPPageNumber");

            if (dtReportHead.Rows.Count == 0)
            {
                dtReportHead.Rows.Add();
            }

            dtReportHead.Rows[0][ccPageCount] = pageCount;
            // Stored one-based: pageIndex 0 is written as page 1.
            dtReportHead.Rows[0][ccCurPageNumber] = pageIndex + 1;

            return dtReportHead;
        }

        private DataTable GetPageDataTable(DataTable srcTable, int pageIndex)
        {
            var curEntryKey = _dataHelper.ExcelListEntityKey + pageIndex.ToString();

            if (srcTable != null)
            {
                // The source table is renamed in place rather than copied, so the caller's table
                // now carries the page name.
                srcTable.TableName = curEntryKey;//直接修改表名
                return srcTable;
            }

            // A failed or empty page still yields a correctly named, empty table.
            return new DataTable(curEntryKey);
        }

        private IReportData GetMoveReportData(IMoveReportView view, int pageIndex)
        {
            // Any exception while loading the page gives null. The callers treat that null as an
            // empty entry table and a signal to fall back to the model's titles.
            try
            {
                return view.Model.GetExportData(0, -1, pageIndex);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion【报表取数--输出分页排序】
    }
}
