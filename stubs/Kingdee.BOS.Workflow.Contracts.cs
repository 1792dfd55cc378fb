// Stand-in for the host platform's workflow service (Kingdee.BOS.Workflow.Contracts): processes come
// from the Context's HostStore. Not the host's code.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Workflow.Models.Template;

namespace Kingdee.BOS.Workflow.Contracts
{
    public interface IWorkflowModelService
    {
        List<NotePrintProcess> GetNotePrintProcessListByIdList(Context ctx, List<string> formIds);
    }

    public static class ServiceFactory
    {
        public static IWorkflowModelService GetWorkflowModelService(Context ctx) => new WorkflowModelService();

        public static void CloseService(object service)
        {
        }
    }

    internal class WorkflowModelService : IWorkflowModelService
    {
        public List<NotePrintProcess> GetNotePrintProcessListByIdList(Context ctx, List<string> formIds) =>
            formIds.SelectMany(id => ctx.Store.Processes.TryGetValue(id, out var list) ? list : new List<NotePrintProcess>()).ToList();
    }
}
