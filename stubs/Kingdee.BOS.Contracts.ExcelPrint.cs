// Stand-in for the host platform's Excel-print contract (Kingdee.BOS.Contracts.ExcelPrint); HostService implements it. Not the host's code.
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts.ExcelPrint
{
    public interface IExcelPrintService
    {
        DynamicObjectCollection GetExcelTemplate(Context ctx, List<string> templateIds);
    }
}
