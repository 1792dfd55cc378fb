/*
 * Defines the data-access contract that Excel printing and report export run against. It covers
 * template lookup, field permissions, business data, cell value loading, form metadata, report
 * pages and watermark settings. The context and form id are held as settable properties given at
 * construction, and implementations read FormId for calls scoped to a form. The one concrete
 * method wraps the list-based template lookup and turns an empty answer into an exception, so
 * callers never receive a missing template.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Core.SessionService;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using FormMetadata = Kingdee.BOS.Core.Metadata.FormMetadata;
using Kingdee.BOS.Workflow.Models.Template;
using Kingdee.BOS.Core.ExcelPrint;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataProvider
{
    /// <summary>
    /// 业务数据提供类统一抽象类(插件服务统一在这里定义)
    /// </summary>
    /// <remarks>
    /// 单据打印不知道实体类型，实际是业务对象类型的数据包(数据包被封装为数据实体)
    /// 报表查询可以根据实体类型，获取到单据列表
    /// </remarks>
    public abstract class AbstractDataProvider
    {
        #region 打印服务

        /// <summary>
        /// 获取服务端系统上下文
        /// </summary>
        public Context CTX { get; set; }

        /// <summary>
        /// 单据标识
        /// </summary>
        public string FormId { get; set; }

        /// <summary>
        /// Both values go into public settable properties, so they can be replaced later;
        /// implementations read FormId at each call, not once.
        /// </summary>
        public AbstractDataProvider(Context ctx, string formId)
        {
            CTX = ctx;
            FormId = formId;
        }

        #region【模板】

        /// <summary>
        /// 从ORM或WebAPI加载模板数据
        /// </summary>
        /// <param name="templateId"></param>
        /// <returns></returns>
        public DynamicObject GetExcelTemplate(string templateId)
        {
            // Wraps the single id in a list and defers to the abstract list overload supplied by
            // the subclass.
            var templates = GetExcelTemplate(new List<string>() { templateId });

            // A null or empty result throws with the id and a localized message. When several rows
            // come back, only the first is returned.
            if (templates == null || templates.Count == 0)
            {
                var msg = string.Format("{0}:{1}",
                    templateId,
                    ResManager.LoadKDString("未获取到Excel打印模板或模板已删除",
                    "00222214030032529",
                    SubSystemType.BOS)
                    );
                throw new Exception(msg);
            }

            return templates[0];
        }

        #endregion【模板】

        /// <summary>
        /// 获取单据有权限的单据体字段集合
        /// </summary>
        /// <param name="lstBizObjects"></param>
        public abstract Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(
            IEnumerable<BusinessObject> lstBizObjects, FieldInv fieldInv);

        /// <summary>
        /// 获取分录权限实体关系
        /// </summary>
        public abstract Dictionary<string, List<string>> GetEntryLevel();

        /// <summary>
        /// Takes only a file id; implementations add the form scope from FormId themselves.
        /// </summary>
        public abstract byte[] GetFileData(string fileId);

        /// <summary>
        /// 获取单据全部IMAGEFIELD字段,Name:字段Key,Value:字段Name
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public abstract List<Dictionary<string, string>> GetAllImageFieldInBaseData(string formId);

        /// <summary>
        /// Not every implementation supports this; the client-side provider always throws
        /// NotSupportedException.
        /// </summary>
        public abstract NotePrintMetadata GetNotePrintMetadata(string templateId);

        /// <summary>
        /// 根据PK值获取数据包
        /// </summary>
        /// <param name="pkArray"></param>
        /// <returns></returns>
        /// <remarks>根据formId重新获取数据实体</remarks>
        public abstract DynamicObject[] GetBusinessData(object[] pkArray, DynamicObjectType type);

        /// <summary>
        /// 加载跟踪码条码值
        /// </summary>
        /// <param name="fieldInfos">字段单元格参数集合</param>
        /// <param name="pks">ID</param>
        /// <param name="forMerged">是否合并打印 </param>
        /// <param name="forExport">是否为导出在线路由excel</param>
        /// <returns>返回值</returns>
        public abstract byte[] LoadCellValueInfos(byte[] fieldInfos, object[] pks, bool forMerged,bool forExport = false
            , List<string> rawEntryFilters = null, Dictionary<string, List<string>> selectedEntityIds = null);

        /// <summary>
        /// Batch counterpart of LoadCellValueInfos, taking a single parameter object.
        /// </summary>
        public abstract LoadDataResult LoadCellValueInfosInBatch(LoadDataParameter parameter);

        /// <summary>
        /// Gives an integer per string key for the provider's form.
        /// </summary>
        public abstract Dictionary<string, int> GetFormEntityType();

        /// <summary>
        /// 完全体的FormMetadata，通过序列化挂到Context中
        /// </summary>
        public abstract FormMetadata GetFormMetadata(string formId, string layoutViewId = null,
            bool bRuntime = true);

        /// <summary>
        /// 根据优先级顺序 获得表+主键值
        /// </summary>
        /// <param name="pks"></param>
        /// <returns></returns>
        public abstract string GetPkValueForMerge(string[] pks);

        /// <summary>
        /// Primary key values arrive as one string, together with the key field's name and key
        /// type.
        /// </summary>
        public abstract DynamicObjectCollection GetPrintDataByTemporaryTable(QueryBuilderParemeter queryParameter,
            string pkIds, string PKName, EnumPkFieldType PkFieldType);

        /// <summary>
        /// Lets callers use the system's clock through the provider rather than the local
        /// machine's.
        /// </summary>
        public abstract DateTime GetSystemDateTime();

        public abstract Dictionary<string, string> GetSubEntryParentKey();

        /// <summary>
        /// Takes a list of form ids rather than using the provider's own FormId.
        /// </summary>
        public abstract List<NotePrintProcess> GetNotePrintProcessListByIdList(List<string> formIds);

        /// <summary>
        /// 获取打印授权许可说明
        /// </summary>
        /// <returns></returns>
        public abstract string GetPrintLicenseWatermark();

        /// <summary>
        /// 获取有效的（T_BAS_EXCELTEMPLATE）模板数据
        /// </summary>
        /// <param name="templateIds"></param>
        /// <returns>(ID,NAME)的动态对象集合</returns>
        public abstract DynamicObjectCollection GetExcelTemplate(List<string> templateIds);

        /// <summary>
        /// Returns settings per form and user as a name-to-value dictionary; the client
        /// implementation builds it by parsing JSON.
        /// </summary>
        public abstract Dictionary<string, object> GetExcelPrintSetting(string formId, long userId);


        public abstract Dictionary<string, string> GetExportDynamicFileNames(string formId, string[] billIds, string[] templateIds, string exportDynamicFileName);

        #endregion 打印服务

        #region 报表服务

        /// <summary>
        /// 加载跟踪码条码值
        /// </summary>
        /// <param name="loadCellValueParameter">统一参数</param>
        /// <returns></returns>
        public abstract byte[] NewLoadCellValueInfos(LoadCellValueParameter loadCellValueParameter);
        /// <summary>
        /// Same parameter type as LoadCellValueInfosInBatch; an implementation may route the two
        /// through different services.
        /// </summary>
        public abstract LoadDataResult NewLoadCellValueInfosInBatch(LoadDataParameter parameter);

        /// <summary>
        /// 根据当前的报表排序规则获取报表数据
        /// </summary>
        /// <param name="dicParams">报表参数，包括过滤方案，查询方案，报表配置方案等</param>
        /// <param name="handleIndex">导出报表的批次索引</param>
        /// <returns></returns>
        public abstract List<Tuple<DataTable, DataTable>> GetMoveReportData(Dictionary<string, string> dicParams, int handleIndex);

        #endregion 报表服务

        /// <summary>
        /// 获取Excel水印打印配置（主要指配置的表单列表）
        /// </summary>
        /// <param name="ePAction"></param>
        /// <returns></returns>
        public abstract JSONObject GetExcelNPWatermarkConfig(ExcelPrintAction ePAction);
    }
}
