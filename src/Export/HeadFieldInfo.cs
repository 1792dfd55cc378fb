/*
 * Holds where one header field goes: the entity and field keys it names, a caption, and a top and
 * left position.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Bill.Action;

namespace Kingdee.BOS.ExcelPrint.Core.Export
{
    public class HeadFieldInfo
    {
        public string EntityKey { get; set; }
        public string FieldKey { get; set; }
        public string Caption { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
            
        public HeadFieldInfo(string entityKey, string fieldKey, string caption, int top, int left)
        {
            this.EntityKey = entityKey;
            this.FieldKey = fieldKey;
            // The caption is stored with a trailing colon, so "Date" becomes "Date:"; a caption
            // that already ends in a colon gets a second one.
            this.Caption = string.Format("{0}:", caption);
            this.Top = top;
            this.Left = left;
        }
    }
}
