// Stand-in for the host platform's root types (Kingdee.BOS): the session Context, locale values,
// exceptions and the ServiceFactory, whose services work on the in-memory HostStore that the host
// fills. Not the host's code; it only lets the library run here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.UserManager;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Models.Template;

namespace Kingdee.BOS
{
    [Serializable]
    public class Context
    {
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public string UserName { get; set; }
        public long UserId { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
        /// <summary>The application server's base URL that relative picture paths hang off.</summary>
        public string ServerUrl { get; set; }
        public string DataCenterId { get; set; } = "local";
        /// <summary>What the host has: forms, bills, templates, files, settings.</summary>
        public HostStore Store { get; set; } = new HostStore();

        public string GetAreaCacheKey() => DataCenterId + "_" + UserId;
    }

    [Serializable]
    public class OrganizationInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The host's data as the host's caller puts it in.</summary>
    [Serializable]
    public class HostStore
    {
        /// <summary>Form metadata and note-print metadata by id.</summary>
        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bills by form id.</summary>
        public Dictionary<string, List<DynamicObject>> Bills { get; } = new Dictionary<string, List<DynamicObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Excel templates by id: name and content.</summary>
        public Dictionary<string, Tuple<string, byte[]>> Templates { get; } = new Dictionary<string, Tuple<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>File server content by file id.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Print settings JSON by form id.</summary>
        public Dictionary<string, string> PrintSettings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>System parameters by "formId.key".</summary>
        public Dictionary<string, object> SystemParameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Field keys the user may not see.</summary>
        public HashSet<string> DeniedFields { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public GlobalWatermarkConfig GlobalWatermark { get; set; }
        /// <summary>Approval records by bill id.</summary>
        public Dictionary<string, DataTable> ApproveLines { get; } = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Discussion (opinion) records by bill id.</summary>
        public Dictionary<string, DataTable> Discussions { get; } = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Workflow node records by bill id.</summary>
        public Dictionary<string, DataTable> WorkflowNodes { get; } = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Workflow processes of note printing, by form id.</summary>
        public Dictionary<string, List<NotePrintProcess>> Processes { get; } = new Dictionary<string, List<NotePrintProcess>>(StringComparer.OrdinalIgnoreCase);

        public void AddForm(FormMetadata metadata) => Metadata[metadata.Id] = metadata;

        public void AddBill(string formId, DynamicObject bill)
        {
            if (!Bills.TryGetValue(formId, out var list)) Bills[formId] = list = new List<DynamicObject>();
            list.Add(bill);
        }
    }

    [Serializable]
    public class LocaleValue
    {
        private readonly Dictionary<int, string> _values = new Dictionary<int, string>();

        public LocaleValue(string value, int lcid = 2052)
        {
            _values[lcid] = value;
        }

        public string this[int lcid]
        {
            get { return TryGetValue(lcid, out var value) ? value : ToString(); }
            set { _values[lcid] = value; }
        }

        public bool TryGetValue(int lcid, out string value) => _values.TryGetValue(lcid, out value);

        public override string ToString()
        {
            if (_values.TryGetValue(2052, out var value)) return value;
            foreach (var v in _values.Values) return v;
            return "";
        }
    }

    public enum SubSystemType
    {
        BOS,
        BOSSERVICE
    }

    [Serializable]
    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }

    [Serializable]
    public class KDBusinessException : KDException
    {
        public KDBusinessException(string code, string message) : base(code, message)
        {
        }
    }

    /// <summary>The host's services; here all of them work on the Context's HostStore.</summary>
    public static class ServiceFactory
    {
        public static ISystemParameterService GetSystemParameterService(Context ctx) => new HostService();
        public static IPermissionService GetPermissionService(Context ctx) => new HostService();
        public static IViewService GetViewService(Context ctx) => new HostService();
        public static IMetaDataService GetMetaDataService(Context ctx) => new HostService();
        public static IPrintService GetPrintService(Context ctx) => new HostService();
        public static ITimeService GetTimeService(Context ctx) => new HostService();
        public static IUserService GetUserService(Context ctx) => new HostService();
        public static Contracts.ExcelPrint.IExcelPrintService GetExcelPrintService(Context ctx) => new HostService();
        public static void CloseService(object service)
        {
        }
    }
}
