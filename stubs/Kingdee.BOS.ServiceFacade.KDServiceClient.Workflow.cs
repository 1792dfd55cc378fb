// Stand-in for the host platform's workflow client proxy (Kingdee.BOS.ServiceFacade.KDServiceClient.Workflow):
// it forwards in process, with the session's Context, to the workflow service. Not the host's code.
using System.Collections.Generic;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint;
using Kingdee.BOS.Workflow.Models.Template;

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.Workflow
{
    public class WorkflowModelServiceProxy
    {
        public List<NotePrintProcess> GetNotePrintProcessListByIdList(List<string> formIds)
        {
            var ctx = ClientSession.Context;
            return Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetWorkflowModelService(ctx).GetNotePrintProcessListByIdList(ctx, formIds);
        }
    }
}
