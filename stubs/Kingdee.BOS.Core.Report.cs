// Stand-in for the host platform's report types (Kingdee.BOS.Core.Report): the views and models are
// the host's report view, which the host hands in through the cache. Not the host's code.
using System;
using System.Collections.Generic;
using System.Data;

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
