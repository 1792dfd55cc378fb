/*
 * Reads the attachments linked to a bill or to its entry rows and loads field values from those
 * attachment records through the attachment form. A data provider bound to the BOS_Attachment form
 * supplies that form's metadata lazily. LoadAttachmentIds collects the matching attachment FIDs,
 * and the value loaders pass those FIDs to a BusinessDataHandler for the same form. The group
 * method adds an entry-id field so the loaded values can be bucketed per entry row.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    public class AttachmentInfoHandler
    {
        public Context CTX { get; set; }

        public BusinessInfo BillBsInfo { get; set; }

        private AbstractDataProvider _dataProvider;

        private FormMetadata _attachmentMeta;

        /// <summary>
        /// Loaded on first access and cached for the handler's lifetime.
        /// </summary>
        public FormMetadata AttachmentMeta
        {
            get
            {
                if (_attachmentMeta == null)
                {
                    _attachmentMeta = _dataProvider.GetFormMetadata(_dataProvider.FormId, null, true);
                }
                return _attachmentMeta;
            }
        }

        public BusinessInfo AttachmentInfo
        {
            get { return AttachmentMeta.BusinessInfo; }
        }

        public AttachmentInfoHandler(Context ctx, BusinessInfo billBsInfo)
        {
            this.CTX = ctx;
            _dataProvider = new DataProviderOnServer(CTX, "BOS_Attachment");
            BillBsInfo = billBsInfo;
        }

        /// <summary>
        /// 根据单据ID和和单据体的ID批量获取附件对象
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="entryIds"></param>
        /// <returns></returns>
        public DynamicObjectCollection LoadAttachmentIds(Entity entity, string billId, List<string> entryIds = null)
        {
            var attachKeys = new List<AttachmentKey>();
            // A null entryIds list queries bill-level attachments with a single key; otherwise one
            // entry-level key is made per id under the entity's key, so an empty list yields no
            // keys.
            if (entryIds == null)
            {
                attachKeys.Add(CreateAttachmentKey(billId));
            }
            else
            {
                attachKeys.AddRange(entryIds.Select(id => CreateAttachmentKey(billId, id, entity.Key)));
            }
            // Only FID is selected, ordered by creation time, so the results follow the order in
            // which the attachments were created.
            var query = new QueryBuilderParemeter()
            {
                BusinessInfo = AttachmentInfo,
                SelectItems = new List<SelectorItemInfo>() {
                    new SelectorItemInfo("FID")
                },
                OrderByClauseWihtKey = "FCREATETIME ASC"
            };

            return DataProviderOnServer.LoadAttachment(CTX, BillBsInfo, attachKeys, query);
        }

        /// <summary>
        /// 获取附件表头字段的值
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        public List<BillEntryValueInfo> LoadHeadAttachmentValueInfo(Entity entity, List<FieldCellInfo> fields, string billId)
        {
            var attachments = LoadAttachmentIds(entity, billId);
            var attachmentInfos = new List<BillEntryValueInfo>();
            if(attachments != null)
            {
                // Fields are re-pointed to FBillHead because the values are read from the
                // attachment form's header; this changes the caller's FieldCellInfo objects.
                fields.ForEach((FieldCellInfo f) => { f.EntityKey = "FBillHead"; });
                var bdHandler = new BusinessDataHandler(CTX, "BOS_Attachment");
                attachmentInfos = bdHandler.LoadCellValueInfos(fields, attachments.Select(d => d["FID"].GetString()).ToArray(), false, false, null, null);
            }
            return attachmentInfos;
        }

        /// <summary>
        /// 获取附件单据体字段的值
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        public List<BillEntryValueInfo> LoadEntryAttachmentValueInfo(Entity entity, List<FieldCellInfo> fields, string billId, List<string> entryIds)
        {
            var attachments = LoadAttachmentIds(entity, billId, entryIds);
            var attachmentInfos = new List<BillEntryValueInfo>();
            if(attachments != null)
            {
                // Same re-pointing as the header loader; only the attachment keys differ, being
                // entry-level here.
                fields.ForEach((FieldCellInfo f) => { f.EntityKey = "FBillHead"; });
                var bdHandler = new BusinessDataHandler(CTX, "BOS_Attachment");
                attachmentInfos = bdHandler.LoadCellValueInfos(fields, attachments.Select(d => d["FID"].GetString()).ToArray(), false, false, null, null);
            }
            return attachmentInfos;
        }

        public Dictionary<string, List<BillEntryValueInfo>> LoadEntryAttachmentValueInfoGroup(Entity entity, List<FieldCellInfo> fields, string billId, List<string> entryIds)
        {
            string entryIdKey = "FBillHead.FEntryInterID";

            var entryIdInfos = new FieldCellInfo(entryIdKey, entryIdKey, -1, -1, -1);
            // The extra entry-id field is appended to the caller's list, so that list grows by one
            // on every call.
            fields.Add(entryIdInfos);
            var attachmentInfos = LoadEntryAttachmentValueInfo(entity, fields, billId, entryIds);

            // Keys are the lowercased entry ids and the dictionary also ignores case on lookup;
            // with no attachments the result is empty.
            return attachmentInfos.GroupBy(d => d.GetCellValueInfo(entryIdInfos).Value.GetString().ToLower()).ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.OrdinalIgnoreCase);
        }
        private AttachmentKey CreateAttachmentKey(string billId, string entryId = "-1", string entityKey = " ")
        {
            // An entry id of -1 (the default) selects bill-level filtering and any other id
            // selects entry-level filtering; BillType is the bill's form id.
            return new AttachmentKey()
            {
                FilterMode = entryId == "-1" ? AttachFilterMode.BILL : AttachFilterMode.ENTRY,
                BillInterID = billId,
                BillType = BillBsInfo.GetForm().Id,
                EntryInterID = entryId,
                EntryKey = entityKey
            };
        }
    }
}
