// Stand-in for the host platform's note-print types (Kingdee.BOS.Core.NotePrint). Not the host's code.
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.NotePrint
{
    public class NotePrintMetadata
    {
        public string Id { get; set; }
        public string Xml { get; set; }
    }

    public class PrintLic
    {
        public PrintLicType LicType { get; set; }
    }

    public enum PrintLicType
    {
        Free,
        TimeLimit
    }

    /// <summary>One bill and template whose export file name the print service evaluates.</summary>
    public class PrintDynamicItem
    {
        public PrintDynamicItem(DynamicObject dataEntity, BusinessInfo info, string templateId, string templateName, string exportDynamicFileName, string dateFormat)
        {
            DataEntity = dataEntity;
            BusinessInfo = info;
            TemplateId = templateId;
            TemplateName = templateName;
            ExportDynamicFileName = exportDynamicFileName;
            DateFormat = dateFormat;
        }

        public BusinessInfo BusinessInfo { get; private set; }
        public string TemplateName { get; private set; }
        public string ExportDynamicFileName { get; private set; }
        public string DateFormat { get; private set; }
        public string PrintUser { get; set; }
        public string DynamicResult { get; set; }
        public DynamicObject DataEntity { get; set; }
        public string TemplateId { get; set; }
    }
}
