// Stand-in for the host platform's form elements (Kingdee.BOS.Core.Metadata.FormElement): plain data
// the host fills. Not the host's code.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Report;

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    [Serializable]
    public class Form
    {
        public string Id { get; set; }
        public string PkFieldName { get; set; } = "FID";
        public EnumPkFieldType PkFieldType { get; set; }
        public bool SupportPermissionControl { get; set; }
        public string SubsysId { get; set; }
        public int ElementType { get; set; }
        public Kingdee.BOS.Permission.BDStrategyType StrategyType { get; set; }
        public List<ExprotFileName> ExprotFileNames { get; set; }
    }

    [Serializable]
    public class SysReportForm : Form
    {
        public SQLDataSource SQLDataSource { get; set; }
    }

    public enum EnumPkFieldType
    {
        Int64,
        String
    }

    [Serializable]
    public class ExprotFileName
    {
        public TemplateType TemplateType { get; set; }
        public string TemplateId { get; set; }
        public string DateFormat { get; set; }
    }

    public enum TemplateType
    {
        NotSelected,
        NotePrintTemplate
    }
}
