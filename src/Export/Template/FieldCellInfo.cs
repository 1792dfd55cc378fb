/*
 * Turns a template placeholder key into a parsed description of one template cell. The constructor
 * splits the raw key into a main key and trailing parameters. It then splits the main key into
 * entity, field, optional property parts and an optional language id. The other members answer
 * questions about that result: whether the key is a reserved marker such as a group or page
 * marker, which parameters are present, and how merged values are joined. The static Parse and
 * Create helpers build these objects from text or from CellInfo records, and Parse with metadata
 * also attaches the matching Field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    /// <summary>
    /// 模版单元格记录信息
    /// </summary>
    [Serializable]
    public class FieldCellInfo : CellInfo
    {
        /// <summary>
        /// 解析关键字：参数以"||"分隔，关键字以"."分隔为实体、字段、属性及语言
        /// </summary>
        public FieldCellInfo(string key, string fullKey, int rowIndex, int colIndex, int formatId)
            : base(key, fullKey, rowIndex, colIndex, formatId)
        {
            // Parameters follow the key after "||", and with no "||" the list ends up empty. For
            // "E.F || MergeSame || JoinWhenMerge_Enter", Key becomes "E.F" and Parameters becomes
            // ["MergeSame", "JoinWhenMerge_Enter"], each trimmed.
            string[] items = key.Split(new[] { "||" }, StringSplitOptions.None);
            Parameters = items.Select(k => k.Trim()).ToList();
            // Key is overwritten with the bare, trimmed key, while FullKey from the base
            // constructor still holds the original text with its parameters. Every Key-based check
            // below sees only the bare key.
            Key = Parameters[0];
            Parameters.RemoveAt(0);

            string[] keyParts = Key.Split(new[] { "." }, StringSplitOptions.None);
            List<string> parts = keyParts.Select(k => k.Trim()).ToList();
            // Fewer than two dot parts, as in the single word "PageCount", leave EntityKey and
            // FieldKey null and pass the lone part on to the language and property checks.
            if (parts.Count >= 2)
            {
                EntityKey = parts[0];
                FieldKey = parts[1];
                parts.RemoveRange(0, 2);
            }
            // Only the last remaining part is tried as a language, first as a locale flag known to
            // FlagConst and then as a plain integer. For "E.F.FNAME.2052", if "2052" is not a flag
            // it parses to LCID 2052 and is removed. Without a match, LCID stays 0 and the part
            // stays in the property chain.
            if (parts.Count > 0)
            {
                Locale locale;
                if (FlagConst.TryGetLocale(parts[parts.Count - 1], out locale))
                {
                    LCID = (int)locale;
                    parts.RemoveAt(parts.Count - 1);
                }
                else
                {
                    int lcid;
                    if (int.TryParse(parts[parts.Count - 1], out lcid))
                    {
                        LCID = lcid;
                        parts.RemoveAt(parts.Count - 1);
                    }
                }
                // What is left becomes the property chain: the first part is PropertyKey and the
                // rest, possibly empty, is PropertyKey2. For "E.F.P.Q.R" with no language part,
                // PropertyKey is "P" and PropertyKey2 is ["Q", "R"].
                if (parts.Count > 0)
                {
                    PropertyKey = parts[0];
                    parts.RemoveAt(0);
                }
            }
            PropertyKey2 = parts;
        }

        /// <summary>
        /// 在EXCEL中定义的参数标记
        /// </summary>
        public List<string> Parameters { get; set; }

        /// <summary>
        /// 单据标识
        /// </summary>
        public string EntityKey { get; set; }
        /// <summary>
        /// 字段标识
        /// </summary>
        public string FieldKey { get; private set; }

        /// <summary>
        /// 多语言Id，用于取指定语言(用于EXCEL中加语言标志，如FNUMBER.FEN, FNAME.FCH 等)
        /// </summary>
        public int LCID { get; set; }

        /// <summary>
        /// Null when nothing follows the entity and field parts except a language part.
        /// </summary>
        public string PropertyKey { get; private set; }

        /// <summary>
        /// Not null after construction: it holds the parts after PropertyKey, or an empty list.
        /// </summary>
        public List<string> PropertyKey2 { get; private set; }

        #region 扩展属性

        /// <summary>
        /// 字段
        /// </summary>
        public Field Field { get; set; }
        /// <summary>
        /// 表单数据（主要扩展返回值）
        /// </summary>
        public FormDataHandler DataSource { get; set; }

        #endregion

        #region 字段类型属性

        /// <summary>
        /// 真实存在于数据包内的字段
        /// </summary>
        public bool IsRealField
        {
            // True unless the key is one of the group, page count, page number, paging, current
            // time, org or user markers below; COPY_BEGIN and COPY_END do not make it false.
            get { return !IsGroupBegin && !IsGroupEnd && !IsPageCount && !IsPageNumber && !IsPaging && !IsCurrentTime && !IsCurrentOrg && !IsCurrentUser; }
        }
        /// <summary>
        /// 表示为分组开始字段
        /// </summary>
        public bool IsGroupBegin
        {
            get { return KeyEqualsIgnoreCase("GROUP_BEGIN"); }
        }
        /// <summary>
        /// 表述为分组结束字段
        /// </summary>
        public bool IsGroupEnd
        {
            get { return KeyEqualsIgnoreCase("GROUP_END"); }
        }

        /// <summary>
        /// 表示为行复制开始字段
        /// </summary>
        public bool IsCopyBegin
        {
            get { return KeyEqualsIgnoreCase("COPY_BEGIN"); }
        }
        /// <summary>
        /// 表述为行复制结束字段
        /// </summary>
        public bool IsCopyEnd
        {
            get { return KeyEqualsIgnoreCase("COPY_END"); }
        }

        public bool IsPageCount
        {
            get { return KeyEqualsIgnoreCase("PageCount"); }
        }

        public bool IsPageNumber
        {
            get { return KeyEqualsIgnoreCase("PageNumber"); }
        }

        public bool IsPaging
        {
            get { return KeyEqualsIgnoreCase("Paging"); }
        }

        public bool IsCurrentTime
        {
            get { return KeyEqualsIgnoreCase("CurrentTime"); }
        }

        public bool IsCurrentUser
        {
            get { return KeyEqualsIgnoreCase("CurrentUser"); }
        }

        public bool IsCurrentOrg
        {
            get { return KeyEqualsIgnoreCase("CurrentOrg"); }
        }

        #endregion

        /// <summary>
        /// 不区分大小写比较关键字
        /// </summary>
        /// <param name="targetKey"></param>
        /// <returns></returns>
        public bool KeyEqualsIgnoreCase(string targetKey)
        {
            // Compares the bare key after the parameters were split off, so "GROUP_BEGIN || X"
            // still counts as a group begin marker.
            return Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase);
        }

        #region 参数属性

        /// <summary>
        /// GROUP 需要分组
        /// </summary>
        public bool NeedGroup
        {
            get { return HasParameter("GROUP"); }
        }
        /// <summary>
        /// NotMerge 不参与嵌套
        /// </summary>
        public bool NotMergeForNesting
        {
            get { return HasParameter("NotMerge"); }
        }
        /// <summary>
        /// Merge 参赛合并
        /// </summary>
        public bool MergeForGroup
        {
            get { return HasParameter("Merge"); }
        }

        /// <summary>
        /// MERGESAME 相同值合并
        /// </summary>
        public bool MergeForSame
        {
            get { return HasParameter("MergeSame"); }
        }
        /// <summary>
        /// NotEntry 关键字为字段名或表单标识，不是分录标识
        /// </summary>
        public bool NotEntry
        {
            get { return HasParameter("NotEntry"); }
        }
        /// <summary>
        /// 判断是否需要转置, TRANSPOSE参数
        /// </summary>
        public bool NeedTranspose
        {
            get { return HasParameter("TRANSPOSE"); }
        }

        /// <summary>
        /// 复算行列标记
        /// </summary>
        public bool FillCell
        {
            get { return HasParameter("FillCell"); }
        }

        #region 签章水印相关

        /// <summary>
        /// 签章水印标记
        /// </summary>
        public bool IsWatermark
        {
            // These marker checks test only the entity part, so any key whose first dot part is
            // "WaterMark" counts as a watermark cell, whatever follows.
            get { return EntityKeyEqualsIgnoreCase("WaterMark"); }
        }


        /// <summary>
        /// 审批流水线
        /// </summary>
        public bool IsApproveLine
        {
            get { return EntityKeyEqualsIgnoreCase("ApproveLine"); }
        }
        /// <summary>
        /// 评论讨论
        /// </summary>
        public bool IsDiscuss
        {
            get
            {
                return EntityKeyEqualsIgnoreCase("WorkflowDiscuss");
            }
        }
        /// <summary>
        /// 工作流环节
        /// </summary>
        public bool IsWorkflowNode
        {
            get { return EntityKeyEqualsIgnoreCase("WorkflowNode"); }
        }

        public bool EntityKeyEqualsIgnoreCase(string targetKey)
        {
            // Returns false when the key had fewer than two dot parts, because EntityKey is then
            // null.
            return !ObjectUtils.IsNullOrEmptyOrWhiteSpace(EntityKey) && EntityKey.Equals(targetKey, StringComparison.OrdinalIgnoreCase);
        }

        #endregion


        #endregion

        #region 参数方法

        /// <summary>
        /// 合并打印，是否参赛拼接字符串
        /// </summary>
        public bool JoinStringWhenMergePrint
        {
            get
            {
                // Uses a prefix match, so a parameter that carries a separator, such as
                // "JoinWhenMerge_Space", also turns joining on.
                return Parameters.Any(p => IsJoinStringParameter(p));
            }
        }
        /// <summary>
        /// 合并打印字符串拼接的时候，字符串的分隔符
        /// </summary>
        public string JoinSeparator
        {
            get
            {
                // Uses the first joining parameter and the text after its first underscore.
                // "JoinWhenMerge_Enter" gives a line break, "JoinWhenMerge_Space" gives a space
                // and "JoinWhenMerge_;" gives ";". Text after a second underscore is dropped, so
                // "JoinWhenMerge_a_b" gives "a". With no joining parameter, or nothing after the
                // underscore, a comma is used.
                var item = Parameters.FirstOrDefault(p => IsJoinStringParameter(p));
                if (item != null && item.Length > 0)
                {
                    var ss = item.Split(new[] { '_' });
                    if (ss.Length > 1 && (ss[1]).Length > 0)
                    {
                        if (ss[1].Equals("Enter", StringComparison.OrdinalIgnoreCase))
                        {
                            return "\r\n";
                        }
                        if (ss[1].Equals("Space", StringComparison.OrdinalIgnoreCase))
                        {
                            return " ";
                        }
                        return ss[1];
                    }
                }
              
                return ",";
            }
        }



        /// <summary>
        /// 打印当前打印页编号(所有打印页均有效)
        /// </summary>
        public bool IsMoveReportPageCount
        {
            // Checks FieldKey, not Key, so this marker only matches as the second dot part of the
            // key, as in "X.FEPPageCount".
            get { return StringUtils.EqualsIgnoreCase("FEPPageCount", FieldKey); }
        }

        /// <summary>
        /// 打印数据包总页数(所有打印页均有效)
        /// </summary>
        public bool IsMoveReportPageNumber
        {
            get { return StringUtils.EqualsIgnoreCase("FEPPageNumber", FieldKey); }
        }


        /// <summary>
        /// 判断关键字是否有指定的参数
        /// </summary>
        /// <param name="paraKey"></param>
        /// <returns></returns>
        public bool HasParameter(string paraKey)
        {
            // Matches whole parameters, ignoring case. A parameter with a suffix such as
            // "JoinWhenMerge_Enter" is not found by HasParameter("JoinWhenMerge"), so the join,
            // barcode and special number checks use prefix tests instead.
            return Parameters.Contains(paraKey, StringComparer.OrdinalIgnoreCase);
        }

        #region 静态方法
        /// <summary>
        /// 是否为条码参数
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public static bool IsBarCodeParameter(string para)
        {
            // Both prefixes are tested because "ADVBARCODE..." does not start with "BARCODE".
            return IsAdvBarCode(para) || IsBarCode(para);
        }

        public static bool IsAdvBarCode(string parameterKey)
        {
            return parameterKey.StartsWith("ADVBARCODE", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBarCode(string parameterKey)
        {
            return parameterKey.StartsWith("BARCODE", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSpecialNumber(string parameterKey)
        {
            return parameterKey.StartsWith("SpNum_", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 判断是否拼接为字符串参数
        /// </summary>
        /// <param name="parameterKey"></param>
        /// <returns></returns>
        public static bool IsJoinStringParameter(string parameterKey)
        {
            return parameterKey.StartsWith("JoinWhenMerge", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 判断是否为特殊参数
        /// </summary>
        /// <param name="parameterKey"></param>
        /// <returns></returns>
        public static bool IsSpecialParameter(string parameterKey)
        {
            List<string> specialParas = new List<string>();
            specialParas.Add("FillCell");
            // A parameter is special when it starts with a barcode prefix, "SpNum_" or "FillCell",
            // ignoring case. The prefix list is built anew on each call.
            return IsBarCodeParameter(parameterKey) || IsSpecialNumber(parameterKey) || specialParas.Any(p => parameterKey.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            
        }
        #endregion

        #endregion

        #region 内部静态方法

        /// <summary>
        /// 从基础信息转换为模版单元格信息
        /// </summary>
        /// <param name="baseInfo"></param>
        /// <returns></returns>
        private static FieldCellInfo Create(CellInfo baseInfo)
        {
            // The constructor resets FormatByReplaceKey to false, so the flag is copied across.
            // PrimaryKey is not copied but rebuilt from the same full key and location.
            FieldCellInfo info = new FieldCellInfo(baseInfo.Key, baseInfo.FullKey, baseInfo.RowIndex, baseInfo.ColumnIndex, baseInfo.DataFormatId);
            info.FormatByReplaceKey = baseInfo.FormatByReplaceKey;
            return info;
        }

        /// <summary>
        /// 将基础信息列表，转换为模版单元格信息列表
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public static List<FieldCellInfo> CreateNewInfos(List<CellInfo> infos)
        {
            IEnumerable<FieldCellInfo> newInfos = infos
                .Select(info => Create(info));
            return newInfos.ToList();
        }

        /// <summary>
        /// 分析字符串内容，生成模版单元格信息
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static List<FieldCellInfo> Parse(string str)
        {
            List<FieldCellInfo> infos = new List<FieldCellInfo>();
            // Keys inside "${...}" are taken in order of appearance. Each cell gets row, column
            // and format id 0, and FullKey is rebuilt as "${" + key + "}".
            List<string> keys = GetKeys(str, "${", "}");

            foreach (var key in keys)
            {
                infos.Add(new FieldCellInfo(key,
                    string.Format("{0}{1}{2}", "${", key, "}"), 0, 0, 0));
            }
            return infos;
        }

        /// <summary>
        /// 分析字段及关键列，转换为模版需要单元格信息
        /// </summary>
        /// <param name="str">单元格内容</param>
        /// <param name="bsInfo">字段关联元数据</param>
        /// <returns></returns>
        public static List<FieldCellInfo> Parse(string str, BusinessInfo bsInfo)
        {
            List<FieldCellInfo> infos = Parse(str);
            foreach(var info in infos)
            {
                // The field is looked up by FieldKey, the second dot part of each key, and it
                // replaces whatever Field the info held.
                Field field = bsInfo.GetField(info.FieldKey);
                info.Field = field;
            }
            return infos;
        }
        /// <summary>
        /// 生成特殊商品行标记列
        /// </summary>
        /// <param name="entityKey"></param>
        /// <returns></returns>
        public static FieldCellInfo CreateInnerIdInfo(string entityKey)
        {
            // For "FEntity" this parses to EntityKey "FEntity" and FieldKey "InnerId". Row and
            // column -1 give Location "-1,-1", which matches no sheet cell.
            string fullKey = entityKey + "." + "InnerId";
            return new FieldCellInfo(fullKey, fullKey, -1, -1, 0);
        }
        #endregion
    }
}
