// Stand-in for the host platform's Excel-print service parameters (Kingdee.BOS.Core.ExcelPrint). Not the host's code.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Core.ExcelPrint
{
    public enum ExcelPrintAction
    {
        Preview,
        NewPreview,
        ExcelPrint,
        IFEPrint,
        Pull,
        Export,
        Print
    }

    [Serializable]
    public class LoadCellValueParameter
    {
        public string FormId { get; set; }
        public string FieldInfos { get; set; }
        public object[] Pks { get; set; }
        public bool ForMerged { get; set; }
        public bool ForExport { get; set; }
        public List<string> RawEntryFilters { get; set; }
        public Dictionary<string, List<string>> SelectedEntityIds { get; set; }
    }

    [Serializable]
    public class LoadDataParameter
    {
        public string FieldInfosStr { get; set; }
        public byte[] FieldInfos { get; set; }
        public object[] Pks { get; set; }
        public bool ForMerged { get; set; }
        public bool ForExport { get; set; }
        public List<string> RawEntryFilters { get; set; }
        public Dictionary<string, List<string>> SelectedEntityIds { get; set; }
        public int SplitDataSize { get; set; }
        public string OpId { get; set; }
        public long Offset { get; set; }
    }

    [Serializable]
    public class LoadDataResult
    {
        public bool IsSuccess { get; set; }
        public bool IsFinish { get; set; }
        public byte[] CellValueInfos { get; set; }
    }
}
