// Stand-in for the host platform's Excel-print client proxies (Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint):
// on the real host they call the application server; here they forward in process to the library's
// server half, DataProviderOnServer, with the session's Context. Not the host's code.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.ExcelPrint;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint
{
    /// <summary>The client's logged-in session; the host sets it.</summary>
    public static class ClientSession
    {
        public static Context Context { get; set; }

        internal static DataProviderOnServer Server(string formId)
        {
            if (Context == null) throw new InvalidOperationException("No session: the host sets ClientSession.Context.");
            return new DataProviderOnServer(Context, formId);
        }
    }

    public class ExcelPrintServiceProxy
    {
        public byte[] LoadCellValueInfos(string formId, byte[] fieldInfos, object[] pks, bool forMerged, bool forExport,
            List<string> rawEntryFilters, Dictionary<string, List<string>> selectedEntityIds) =>
            ClientSession.Server(formId).LoadCellValueInfos(fieldInfos, pks, forMerged, forExport, rawEntryFilters, selectedEntityIds);

        public LoadDataResult LoadCellValueInfosInBatch(string formId, LoadDataParameter parameter) =>
            ClientSession.Server(formId).LoadCellValueInfosInBatch(parameter);
    }

    public class NewExcelPrintServiceProxy
    {
        public List<Dictionary<string, string>> GetAllImageFieldInBaseData(string formId) => ClientSession.Server(formId).GetAllImageFieldInBaseData(formId);

        public Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(string formId, IEnumerable<BusinessObject> bizObjects, FieldInv fieldInv) =>
            ClientSession.Server(formId).GetAllowFieldList(bizObjects, fieldInv);

        public DynamicObject[] GetBusinessData(string formId, object[] pkArray, DynamicObjectType type) => ClientSession.Server(formId).GetBusinessData(pkArray, type);

        public Dictionary<string, List<string>> GetEntryLevel(string formId) => ClientSession.Server(formId).GetEntryLevel();

        public byte[] GetFileData(string formId, string fileId) => ClientSession.Server(formId).GetFileData(fileId);

        public Dictionary<string, int> GetFormEntityType(string formId) => ClientSession.Server(formId).GetFormEntityType();

        public FormMetadata GetFormMetadata(string formId, string layoutViewId, bool bRuntime) => ClientSession.Server(formId).GetFormMetadata(formId, layoutViewId, bRuntime);

        public string GetPkValueForMerge(string formId, string[] pks) => ClientSession.Server(formId).GetPkValueForMerge(pks);

        public DynamicObjectCollection GetPrintDataByTemporaryTable(string formId, QueryBuilderParemeter query, string pkIds, string pkName, EnumPkFieldType pkFieldType) =>
            ClientSession.Server(formId).GetPrintDataByTemporaryTable(query, pkIds, pkName, pkFieldType);

        public string GetPrintLicenseWatermark() => ClientSession.Server(null).GetPrintLicenseWatermark();

        public DateTime GetSystemDateTime() => ClientSession.Server(null).GetSystemDateTime();

        public Dictionary<string, string> GetSubEntryParentKey(string formId) => ClientSession.Server(formId).GetSubEntryParentKey();

        public DynamicObjectCollection GetExcelTemplate(List<string> templateIds) => ClientSession.Server(null).GetExcelTemplate(templateIds);

        public string GetExcelPrintSetting(string formId, long userId)
        {
            var ctx = ClientSession.Context;
            return ServiceFactory.GetPrintService(ctx).LoadNotePrintPara(ctx, formId, userId);
        }

        public Dictionary<string, string> GetExportDynamicFileNames(string formId, string[] billIds, string[] templateIds, string exportDynamicFileName) =>
            ClientSession.Server(formId).GetExportDynamicFileNames(formId, billIds, templateIds, exportDynamicFileName);

        public byte[] LoadCellValueInfos(LoadCellValueParameter parameter) => ClientSession.Server(parameter.FormId).NewLoadCellValueInfos(parameter);

        public LoadDataResult LoadCellValueInfosInBatch(string formId, LoadDataParameter parameter) => ClientSession.Server(formId).NewLoadCellValueInfosInBatch(parameter);

        public List<Tuple<DataTable, DataTable>> GetMoveReportData(string formId, Dictionary<string, string> dicParams, int handleIndex) =>
            ClientSession.Server(formId).GetMoveReportData(dicParams, handleIndex);

        public JSONObject GetExcelNPWatermarkConfig(ExcelPrintAction action) => ClientSession.Server(null).GetExcelNPWatermarkConfig(action);
    }
}
