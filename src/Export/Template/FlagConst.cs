/*
 * Defines the marker words that Excel print templates use and the helpers built on them. Template
 * placeholders take the form BEGIN_STRING + name + END_STRING, with FIELD_CONNECTOR joining an
 * entity key to a field key. The helpers build and recognise attachment entity keys and parse a
 * Locale from a name or a number. They also return field-key-to-caption maps for the approval
 * route, feedback and workflow node entities. The approval route and feedback maps are turned into
 * sorted placeholder lists by the private GetDataSource. The class holds only constants, so any
 * method can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    /// <summary>
    /// 标志常量
    /// </summary>
    /// <remarks>2017-01-12，重构增加分页</remarks>
    public static class FlagConst
    {
        #region 单据模板标志

        /// <summary>
        /// 字段开始符
        /// ${FieldNumber}
        /// </summary>
        public const string BEGIN_STRING = "${";

        /// <summary>
        /// 字段结束符
        /// </summary>
        public const string END_STRING = "}";

        /// <summary>
        /// 字段连接符
        /// </summary>
        public const string FIELD_CONNECTOR = ".";

        /// <summary>
        /// 最外层嵌套实体连接符字符
        /// </summary>
        public const string PARAM_CONNECTOR = "||";

        /// <summary>
        /// 分录过滤符
        /// 用以区分实体编码和sheet名
        /// </summary>
        public const string ENTRYFILTER_CONNECTOR = ":";

        /// <summary>
        /// 数据源工作簿名
        /// </summary>
        public const string DATASOURE_SHEETNAME = "DataSource";

        /// <summary>
        /// 模板使用说明工作簿名
        /// </summary>
        public const string INSTRUCTION_SHEETNAME = "Instructions";

        /// <summary>
        /// 分录过滤参数工作簿名
        /// </summary>
        public const string ENTRYFILTERS_SHEETNAME = "EntryFilters";
        
        /// <summary>
        /// 模板工作表名
        /// </summary>
        public const string TEMPLATE_SHEETNAME = "Template";

        /// <summary>
        /// 模板标志参数内连接符
        /// ${BILLHEAD_FID||FMATERIALID_SaleOrderEntry_e}，参数连接符为_
        /// </summary>
        public const char PARAMETER_INNER_CONNECTOR = '_';

        /// <summary>
        /// 分组开始
        /// </summary>
        public const string GROUP_BEGIN = "GROUP_BEGIN";

        /// <summary>
        /// 分组结束
        /// </summary>
        public const string GROUP_END = "GROUP_END";

        /// <summary>
        /// 分组块标志字段名
        /// GROUP_BEGIN:组1||显示字段1,字段2,字段3
        /// </summary>
        public const string GROUP = "GROUP";

        /// <summary>
        /// 规则块开始
        /// </summary>
        public const string COPY_BEGIN = "COPY_BEGIN";

        /// <summary>
        /// 规则块结束
        /// </summary>
        public const string COPY_END = "COPY_END";

        /// <summary>
        /// 条码打印
        /// </summary>
        public const string BARCODE = "BARCODE";

        /// <summary>
        /// 高级条码打印
        /// </summary>
        public const string ADVBARCODE = "ADVBARCODE";

        /// <summary>
        /// 无分录
        /// </summary>
        public const string NOT_ENTRY = "NotEntry";

        /// <summary>
        /// 明细列
        /// </summary>
        public const string MAINENTRY_FOR_NESTING = "MainEntry";

        /// <summary>
        /// 不合并嵌套分录
        /// </summary>
        public const string NOT_MERGE_NESTING = "NotMerge";

        /// <summary>
        /// 相同合并嵌套分录
        /// </summary>
        public const string MERGE_FOR_GROUP = "Merge";

        /// <summary>
        /// 相同合并嵌套分录
        /// </summary>
        public const string MERGE_FOR_SAME = "MergeSame";

        /// <summary>
        /// 明细列转置
        /// </summary>
        public const string TRANSPOSE = "TRANSPOSE";

        /// <summary>
        /// 当前用户名
        /// </summary>
        public const string CURRENT_USER = "CurrentUser";

        /// <summary>
        /// 当前组织
        /// </summary>
        public const string CURRENT_ORG = "CurrentOrg";

        /// <summary>
        /// 总页数的分页标记符
        /// </summary>
        public const string PAGE_COUNT = "PageCount";

        /// <summary>
        /// 当前页的分页标记符
        /// </summary>
        public const string PAGE_NUMBER = "PageNumber";

        /// <summary>
        /// 打印时间
        /// </summary>
        public const string CURRENT_TIME = "CurrentTime";

        /// <summary>
        /// 分页模式打印
        /// </summary>
        public const string PAGING = "Paging";

        /// <summary>
        /// 分录打印每张均对于模板
        /// </summary>
        public const string EACH_PAGE = "EachPage";

        /// <summary>
        /// 分割输出[每n行切换新sheet]
        /// </summary>
        public const string DIVIDER = "Divider";

        /// <summary>
        /// 填充打印后空行数
        /// </summary>
        public const string FILL_EMPTY_ROW = "FillEmptyRow";

        /// <summary>
        /// 序号
        /// </summary>
        public const string SP_NUMBER = "SpNum_";

        /// <summary>
        /// 子实体终结头，就是嵌套子实体在什么位置终结，单子数据时，可以在主实体放子实体根元素
        /// 多表头时，可以写子实体在哪个实体下面结束
        /// </summary>
        public const string SUB_ENTRY_CHAIN_ROOT_KEY = "BillHead";

        /// <summary>
        /// 键名，子实体语义，在主实体下判断是否有Bottom实体，有就与Bottom分录合并
        /// </summary>
        public const string SUB_ENTRY_CHAIN_BOTTOM_KEY = "Bottom";

        /// <summary>
        /// 图片填充单元格实现
        /// </summary>
        public const string IMAGE_FILL_CELL = "FillCell";

        /// <summary>
        /// 水印实体内键标识
        /// </summary>
        public const string WATERMARK_ENTITYKEY = "WaterMark";

        /// <summary>
        /// 当出现嵌套列合并，明细列是图片时，对图片需特殊处理
        /// 判断是否进行按分录key原样输出，为空就不按原样，否则特殊处理
        /// </summary>
        public const string JOIN_WHEN_MERGE = "JoinWhenMerge";

        /// <summary>
        /// 附件Key
        /// </summary>
        public const string ATTACHMENT = "Attach_";
        #endregion

        #region 流式报表标志
        /// <summary>
        /// 流式报表总页数的分页标记符
        /// 老格式${FEPPageCount}
        /// 新注入函数 CurPageNum 和 TotalPageNum
        /// </summary>
        public const string MOVEREPORT_PAGECOUNT = "FEPPageCount";

        /// <summary>
        /// 流式报表当前页的分页标记符
        /// 老格式${FEPPageNumber}
        /// 新注入函数 CurPageNum 和 TotalPageNum
        /// </summary>
        public const string MOVEREPORT_PAGENUMBER = "FEPPageNumber";
        #endregion

        #region 审批路线
        /// <summary>
        /// 审批路线数据替换标识
        /// </summary>
        public const string APPROVE_LINE_ENTITY_KEY = "ApproveLine";
        #endregion

        #region 反馈意见
        /// <summary>
        /// 反馈意见数据替换标识
        /// </summary>
        public const string DISCUSS_ENTITY_KEY = "WorkflowDiscuss";

        /// <summary>
        /// 工作流节点实体Key
        /// </summary>
        public const string WORKFLOW_NODE_ENTITY_KEY = "WorkflowNode";
        #endregion

        #region 附件
        /// <summary>
        /// 获取附件实体标识
        /// </summary>
        /// <param name="entityKey">当前实体的Key</param>
        /// <returns></returns>
        public static string GetAttachmentKey(string entityKey)
        {
            // Prefixes the entity key with ATTACHMENT; for example "FEntity" becomes
            // "Attach_FEntity", which IsAttachmentKey then recognises.
            return ATTACHMENT + entityKey;
        }

        /// <summary>
        /// 是否是附件实体关键字
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsAttachmentKey(string str)
        {
            // The comparison ignores case, so "attach_FEntity" also counts as an attachment key. A
            // null str throws NullReferenceException from StartsWith instead of returning false.
            return str.StartsWith(ATTACHMENT, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region 语言地区
        /// <summary>
        /// 安装名或者lcid解析出地区语言信息
        /// 注意：如教程为zh-cn，此处应该圴为zhcn或2052才可识别
        /// </summary>
        /// <param name="value"></param>
        /// <param name="lcid"></param>
        /// <returns>成功为true否则为false</returns>
        public static bool TryGetLocale(string value, out Locale lcid)
        {
            // The ignoreCase argument lets "ZHCN" match a member named in any case. Enum.TryParse
            // also accepts a numeric string, which is why the number form works. "zh-cn" fails
            // because a hyphen cannot be part of an enum member name.
            return Enum.TryParse(value, true, out lcid);
        }

        /// <summary>
        /// 安装名或者lcid解析出地区语言信息
        /// </summary>
        /// <param name="value"></param>
        /// <param name="lcid"></param>
        /// <returns>成功为true否则为false</returns>
        public static bool TryGetLocale(int value, out Locale lcid)
        {
            // Unlike the string overload, this one signals failure through the catch branch rather
            // than a TryParse result.
            try
            {
                // Enum.ToObject converts the integer to the Locale type by its numeric value
                // without checking it against the declared member names.
                object objLcid = Enum.ToObject(typeof(Locale), value);
                lcid = (Locale)objLcid;
                return true;
            }
            catch
            {
                // On failure, lcid is set to Locale.None so the out parameter is still assigned
                // before returning false.
                lcid = Locale.None;
                return false;
            }
        }
        #endregion

        #region 审批路线
        /// <summary>
        /// 审批路线字段Mapping
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetApproveLineFields()
        {
            // Keys are the approval route column keys, and values are captions read through
            // ResManager.LoadKDString by resource id. Dictionary.Add throws on a repeated key, so
            // each column key here must stay distinct.
            Dictionary<string, string> enums = new Dictionary<string, string>();
            //Map 列头键 value 对应的本体中实体中的Key值
            //开始节点
            enums.Add("FActivityName", Kingdee.BOS.Resource.ResManager.LoadKDString("节点名称", "002479030027456", SubSystemType.BOS));
            //节点状态
            enums.Add("FActivityStatu", Kingdee.BOS.Resource.ResManager.LoadKDString("节点状态", "002479030027457", SubSystemType.BOS));
            //来源节点
            enums.Add("FStartActivity", Kingdee.BOS.Resource.ResManager.LoadKDString("开始节点", "002479030027458", SubSystemType.BOS));
            //目标节点
            enums.Add("FTargetActivity", Kingdee.BOS.Resource.ResManager.LoadKDString("目的节点", "002479030027459", SubSystemType.BOS));
            //动作
            enums.Add("FActionName", Kingdee.BOS.Resource.ResManager.LoadKDString("动作主题", "002479030027460", SubSystemType.BOS));
            //处理人
            enums.Add("FReceiverName", Kingdee.BOS.Resource.ResManager.LoadKDString("处理人", "002479030015283", SubSystemType.BOS));
            //审批项
            enums.Add("FActionResult", Kingdee.BOS.Resource.ResManager.LoadKDString("审批项", "002479030027461", SubSystemType.BOS));
            //审批意见
            enums.Add("FDisposition", Kingdee.BOS.Resource.ResManager.LoadKDString("审批意见", "002479030027462", SubSystemType.BOS));
            //处理时间
            enums.Add("FCompletedTime", Kingdee.BOS.Resource.ResManager.LoadKDString("处理时间", "002479030015292", SubSystemType.BOS));
            //委托人
            enums.Add("FConsignNames", Kingdee.BOS.Resource.ResManager.LoadKDString("委托人", "002479000005082", SubSystemType.BOS));
            //处理人签章
            enums.Add("FReceiverESignature", Kingdee.BOS.Resource.ResManager.LoadKDString("处理人签章", "002479000004417", SubSystemType.BOS));
            //处理后的字典
            enums = enums.ToDictionary(kv => "ac_approve_" + kv.Key, kv => kv.Value);
            // The returned keys carry the "ac_approve_" prefix; for example "FDisposition" has
            // become "ac_approve_FDisposition". The prefix is the same for every key, so
            // ToDictionary cannot meet a duplicate that the first dictionary did not already
            // reject. A new dictionary is built on each call, so callers may change it freely.
            return enums;
        }

        /// <summary>
        /// 获取审批路线数据源Mapping信息
        /// </summary>
        /// <returns></returns>
        public static List<KeyValuePair<string, string>> GetApproveLineDataSource()
        {
            // Each prefixed approval field becomes a placeholder under the ApproveLine entity,
            // paired with its caption. For example, "ac_approve_FDisposition" becomes
            // "${ApproveLine.ac_approve_FDisposition}".
            return GetDataSource(APPROVE_LINE_ENTITY_KEY, GetApproveLineFields());
        }
        #endregion

        #region 反馈意见
        /// <summary>
        /// 反馈意见字段Mapping
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetDiscussFields()
        {
            // Keys are feedback column keys and values are localized captions, using the same
            // LoadKDString pattern as the approval route map.
            Dictionary<string, string> enums = new Dictionary<string, string>()
            {
                { "FCreatorName",Kingdee.BOS.Resource.ResManager.LoadKDString("反馈人", "002479000004141", SubSystemType.BOS) },
                { "FCreateDate",Kingdee.BOS.Resource.ResManager.LoadKDString("反馈时间", "002479000004142", SubSystemType.BOS) },
                { "FContent",Kingdee.BOS.Resource.ResManager.LoadKDString("反馈意见", "002479000004640", SubSystemType.BOS) }
            };
            //处理后的字典
            enums = enums.ToDictionary(kv => "ac_" + kv.Key, kv => kv.Value);
            // Feedback keys get the shorter "ac_" prefix, so "FContent" becomes "ac_FContent".
            // This differs from the "ac_approve_" prefix on approval route keys, so the two maps
            // produce different placeholder names.
            return enums;
        }

        /// <summary>
        /// 获取反馈意见数据源Mapping信息
        /// </summary>
        /// <returns></returns>
        public static List<KeyValuePair<string, string>> GetDiscussDataSource()
        {
            // Produces placeholders such as "${WorkflowDiscuss.ac_FContent}" paired with their
            // captions, ordered by caption.
            return GetDataSource(DISCUSS_ENTITY_KEY, GetDiscussFields());
        }
        #endregion

        #region FormatDataSource数据源类型转换

        /// <summary>
        /// Shared by GetApproveLineDataSource and GetDiscussDataSource. It turns a
        /// field-key-to-caption map into placeholder/caption pairs that all sit under one entity
        /// key.
        /// </summary>
        private static List<KeyValuePair<string, string>> GetDataSource(string entityKey, Dictionary<string, string> source)
        {
            // The key becomes BEGIN_STRING + entityKey + FIELD_CONNECTOR + field key + END_STRING.
            // The caption is kept unchanged. The list is sorted by caption using the default
            // string comparer, which is culture-sensitive. OrderBy is a stable sort, so pairs with
            // equal captions keep their dictionary enumeration order.
            return source.Select(kv => new KeyValuePair<string, string>($"{BEGIN_STRING}{entityKey}{FIELD_CONNECTOR}{kv.Key}{END_STRING}", kv.Value)).OrderBy(kv => kv.Value).ToList();
        }
        #endregion

        #region 流程节点

        /// <summary>
        /// 获取审批节点Mapping信息
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetWorkflowNodeFields()
        {
            // Unlike the approval route and feedback maps, these keys are returned as written,
            // with no "ac_" prefix. Two of the captions reuse the same resource ids as approval
            // route entries: the receiver name and completed time.
            return new Dictionary<string, string>()
            {
                { "ReceiverNames",Kingdee.BOS.Resource.ResManager.LoadKDString("处理人", "002479030015283", SubSystemType.BOS) },
                { "Disposition",Kingdee.BOS.Resource.ResManager.LoadKDString("处理意见", "002479030015286", SubSystemType.BOS) },
                { "Result",Kingdee.BOS.Resource.ResManager.LoadKDString("处理结果", "002479030015289", SubSystemType.BOS) },
                { "CompletedTime",Kingdee.BOS.Resource.ResManager.LoadKDString("处理时间", "002479030015292", SubSystemType.BOS) },
                { "ReceiverESignature",Kingdee.BOS.Resource.ResManager.LoadKDString("处理人签章", "002479000004417", SubSystemType.BOS) }
            };
        }
        #endregion
    }
}
