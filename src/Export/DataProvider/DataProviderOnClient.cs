/*
 * Client-side implementation of the data provider contract that forwards almost every call to
 * remote service proxies. Most calls go through one NewExcelPrintServiceProxy created in the
 * constructor. Where the contract gives no form id, it passes the FormId held by the base class.
 * The older cell-loading calls instead create a fresh ExcelPrintServiceProxy each time, and the
 * note-print process lookup creates a workflow proxy. Note-print metadata is not supported here,
 * and the print settings arrive as JSON that is parsed locally into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.ExcelPrint;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SessionService;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ExcelPrint;
using Kingdee.BOS.ServiceFacade.KDServiceClient.Workflow;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Workflow.Models.Template;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataProvider
{
    /// <summary>
    /// 业务数据在客户端服务提供类
    /// </summary>
    /// <remarks>报表取数、发送邮件、附件上传到文档中，参数存储到客户端(客户端服务运行)</remarks>
    public class DataProviderOnClient : AbstractDataProvider
    {
        /// <summary>
        /// Created once per provider and reused for every forwarded call except the older
        /// cell-loading and workflow ones.
        /// </summary>
        private NewExcelPrintServiceProxy _excelPrintServiceProxy;

        public DataProviderOnClient(Context ctx, string formId)
            : base(ctx, formId)
        {
            _excelPrintServiceProxy = new NewExcelPrintServiceProxy();
        }

        /// <summary>
        /// Passes the formId argument through rather than the provider's FormId.
        /// </summary>
        public override List<Dictionary<string, string>> GetAllImageFieldInBaseData(string formId)
        {
            return _excelPrintServiceProxy.GetAllImageFieldInBaseData(formId);
        }

        public override Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(IEnumerable<BusinessObject> lstBizObjects, FieldInv fieldInv)
        {
            // The form id comes from the FormId property, so changing it after construction
            // changes which form is queried.
            return _excelPrintServiceProxy.GetAllowFieldList(this.FormId, lstBizObjects, fieldInv);
        }

        public override DynamicObject[] GetBusinessData(object[] pkArray, DynamicObjectType type)
        {
            // Scoped by FormId, with the primary keys and entity type forwarded as given.
            return _excelPrintServiceProxy.GetBusinessData(this.FormId, pkArray, type);
        }

        public override Dictionary<string, List<string>> GetEntryLevel()
        {
            // Scoped by FormId; the method takes no arguments of its own.
            return _excelPrintServiceProxy.GetEntryLevel(this.FormId);
        }

        public override byte[] GetFileData(string fileId)
        {
            // Scoped by FormId together with the requested file id.
            return _excelPrintServiceProxy.GetFileData(this.FormId, fileId);
        }

        public override Dictionary<string, int> GetFormEntityType()
        {
            // Scoped by FormId; the method takes no arguments of its own.
            return _excelPrintServiceProxy.GetFormEntityType(this.FormId);
        }

        public override Kingdee.BOS.Core.Metadata.FormMetadata GetFormMetadata(string formId, string layoutViewId = null, bool bRuntime = true)
        {
            // Uses the formId argument, not the instance FormId, so metadata of another form can
            // be loaded; the defaults are forwarded as received.
            return _excelPrintServiceProxy.GetFormMetadata(formId, layoutViewId, bRuntime);
        }

        public override NotePrintMetadata GetNotePrintMetadata(string templateId)
        {
            // Always throws on the client, so code running here must not call it.
            throw new NotSupportedException();
        }

        public override string GetPkValueForMerge(string[] pks)
        {
            // Scoped by FormId; the key strings are forwarded unchanged.
            return _excelPrintServiceProxy.GetPkValueForMerge(this.FormId, pks);
        }

        public override DynamicObjectCollection GetPrintDataByTemporaryTable(QueryBuilderParemeter queryParameter,
            string pkIds, string PKName, EnumPkFieldType PkFieldType)
        {
            // Inserts FormId ahead of the query arguments, which are forwarded unchanged.
            return _excelPrintServiceProxy.GetPrintDataByTemporaryTable(this.FormId, queryParameter,
                pkIds, PKName, PkFieldType);
        }

        public override string GetPrintLicenseWatermark()
        {
            // Takes no form scope and simply returns the service's text.
            return _excelPrintServiceProxy.GetPrintLicenseWatermark();
        }

        public override byte[] LoadCellValueInfos(byte[] fieldInfos, object[] pks, bool forMerged, bool forExport = false
            , List<string> rawEntryFilters = null, Dictionary<string, List<string>> selectedEntityIds = null)
        {
            // Uses a new ExcelPrintServiceProxy per call instead of the shared proxy, and forwards
            // every optional argument with FormId prepended.
            var proxy = new ExcelPrintServiceProxy();
            return proxy.LoadCellValueInfos(this.FormId, fieldInfos, pks, forMerged, forExport, rawEntryFilters, selectedEntityIds);
        }

        /// <summary>
        /// 批量加载单元格取数值
        /// </summary>
        /// <param name="parameter">统一参数</param>
        /// <returns>返回值</returns>
        public override LoadDataResult LoadCellValueInfosInBatch(LoadDataParameter parameter)
        {
            // Also a fresh ExcelPrintServiceProxy per call; compare NewLoadCellValueInfosInBatch,
            // which sends the same parameter type through the shared proxy.
            var proxy = new ExcelPrintServiceProxy();
            return proxy.LoadCellValueInfosInBatch(this.FormId, parameter);
        }

        public override DateTime GetSystemDateTime()
        {
            // The time comes from the service, not the local machine.
            return _excelPrintServiceProxy.GetSystemDateTime();
        }

        public override Dictionary<string, string> GetSubEntryParentKey()
        {
            // Scoped by FormId; the method takes no arguments of its own.
            return _excelPrintServiceProxy.GetSubEntryParentKey(FormId);
        }

        public override List<NotePrintProcess> GetNotePrintProcessListByIdList(List<string> formIds)
        {
            // A new workflow proxy per call; the form ids are passed through as given, without
            // FormId.
            var proxy = new WorkflowModelServiceProxy();
            return proxy.GetNotePrintProcessListByIdList(formIds);
        }

        public override DynamicObjectCollection GetExcelTemplate(List<string> templateIds)
        {
            // Only the template ids are sent; there is no form scope.
            return _excelPrintServiceProxy.GetExcelTemplate(templateIds);
        }

        public override Dictionary<string, object> GetExcelPrintSetting(string formId,long userId)
        {
            // The service returns the setting as JSON, and it is converted into a dictionary here
            // before returning.
            return ExcelPrintUtils.LoadExcelPrintParamsFromJSON(
                _excelPrintServiceProxy.GetExcelPrintSetting(formId,userId));
        }

        public override Dictionary<string, string> GetExportDynamicFileNames(string formId, string[] billIds, string[] templateIds, string exportDynamicFileName)
        {
            // Every argument, including formId, is forwarded unchanged.
            return _excelPrintServiceProxy.GetExportDynamicFileNames(formId, billIds, templateIds, exportDynamicFileName);
        }

        /// <summary>
        /// 加载跟踪码条码值
        /// </summary>
        /// <param name="loadCellValueParameter">统一参数</param>
        /// <returns>返回值</returns>
        public override byte[] NewLoadCellValueInfos(LoadCellValueParameter loadCellValueParameter)
        {
            // Changes the caller's parameter object by overwriting its FormId with this provider's
            // FormId before sending it.
            loadCellValueParameter.FormId = this.FormId;
            return _excelPrintServiceProxy.LoadCellValueInfos(loadCellValueParameter);
        }

        public override LoadDataResult NewLoadCellValueInfosInBatch(LoadDataParameter parameter)
        {            
            // Goes through the shared proxy with FormId prepended; the parameter object itself is
            // not changed.
            return _excelPrintServiceProxy.LoadCellValueInfosInBatch(this.FormId, parameter);
        }

        public override List<Tuple<DataTable, DataTable>> GetMoveReportData(Dictionary<string, string> dicParams, int handleIndex)
        {
            // Scoped by FormId; the report parameters and batch index are forwarded unchanged.
            return _excelPrintServiceProxy.GetMoveReportData(FormId, dicParams, handleIndex);
        }

        /// <summary>
        /// The print action is forwarded unchanged, with no form scope added.
        /// </summary>
        public override JSONObject GetExcelNPWatermarkConfig(ExcelPrintAction ePAction)
        {
            return _excelPrintServiceProxy.GetExcelNPWatermarkConfig(ePAction);
        }
    }
}
