// Stand-in for the host platform's report types (Kingdee.BOS.Core.Report): the views and models are
// the host's report view, which the host hands in through the cache. Not the host's code.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.Core.Report
{
    public interface IMoveReportView
    {
        IMoveReportModel Model { get; }
        Context Context { get; }
    }

    public interface IMoveReportModel
    {
        int ListCount { get; }
        ReportTitles GetReportTitles();
        IReportData GetExportData(int start, int count, int pageIndex);
    }

    public interface ISysReportViewService
    {
        DataTable FormatTableWithParameter(ReportFormatParameter parameter);
    }

    public interface IReportData
    {
        DataTable DataSource { get; }
        ReportTitles ReportTitles { get; }
    }

    [Serializable]
    public class ReportData : IReportData
    {
        public DataTable DataSource { get; set; }
        public ReportTitles ReportTitles { get; set; }
    }

    [Serializable]
    public class ReportTitles : List<ReportTitle>
    {
    }

    [Serializable]
    public class ReportTitle
    {
        public string TitleKey { get; set; }
        public object TitleValue { get; set; }
    }

    public class ReportFormatParameter
    {
        public ReportData ReportData { get; set; }
        public FormatType FormmatType { get; set; }
        public bool IsExport { get; set; }
        public bool IsPrint { get; set; }
    }

    /// <summary>
    /// The host's paged report view as it caches itself for Excel printing: its pages of data with
    /// their titles. Formatting hands back a copy of the page's table (the real view applies its
    /// display formats).
    /// </summary>
    public class MoveReportView : IMoveReportView, IMoveReportModel, ISysReportViewService
    {
        public MoveReportView(Context context, ReportTitles titles, params DataTable[] pages)
        {
            Context = context;
            Titles = titles;
            Pages = new List<DataTable>(pages);
        }

        public Context Context { get; private set; }
        public ReportTitles Titles { get; private set; }
        public List<DataTable> Pages { get; private set; }
        public IMoveReportModel Model => this;
        public int ListCount => Pages.Count;

        public ReportTitles GetReportTitles() => Titles;

        /// <summary>The page asked; start and count -1 mean all its rows.</summary>
        public IReportData GetExportData(int start, int count, int pageIndex)
        {
            var page = Pages[pageIndex].Copy();
            if (count >= 0)
            {
                var rows = page.Rows.Cast<DataRow>().ToList();
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    if (i < start || i >= start + count) page.Rows.Remove(rows[i]);
                }
            }
            return new ReportData { DataSource = page, ReportTitles = Titles };
        }

        public DataTable FormatTableWithParameter(ReportFormatParameter parameter) => parameter.ReportData.DataSource.Copy();
    }

    public enum FormatType
    {
        GeneralReport
    }

    [Serializable]
    public class SQLDataSource
    {
        public List<SQLDataSourceFieldItem> FieldList { get; } = new List<SQLDataSourceFieldItem>();
        public List<RptKeyWordField> KeyWordList { get; } = new List<RptKeyWordField>();
    }

    [Serializable]
    public class SQLDataSourceFieldItem
    {
        public SQLDataSourceFieldItem(SQLDataSourceField field)
        {
            Field = field;
        }

        public SQLDataSourceField Field { get; private set; }
    }

    [Serializable]
    public class SQLDataSourceField
    {
        public SQLDataSourceField(string fieldName, LocaleValue name)
        {
            FieldName = fieldName;
            Name = name;
        }

        public string FieldName { get; private set; }
        public LocaleValue Name { get; private set; }
    }

    [Serializable]
    public class RptKeyWordField
    {
        public RptKeyWordField(string keyWord, LocaleValue name)
        {
            KeyWord = keyWord;
            Name = name;
        }

        public string KeyWord { get; private set; }
        public LocaleValue Name { get; private set; }
    }
}
