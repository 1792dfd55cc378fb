/*
 * Loads a form's business data and turns it into BillEntryValueInfo trees that Excel printing
 * fills cells from. The constructor binds a server data provider and reads the form metadata.
 * LoadCellValueInfos moves the special fields into instance lists (watermark, approval line,
 * discussion, workflow node and attachment fields). It then gets bills in one of two ways: model
 * types 100 and 400 load them by primary key through a trimmed BusinessInfo, and other model types
 * read one object from the area cache under the first pk. The bills are then reordered, optionally
 * merged into one, and their entry rows filtered and sorted by temporary-table queries. Finally
 * one FormDataHandler per bill builds the values, reading the instance lists and the per-call
 * fields _forMerged and _approveLineFilter. GetMoveReportData separately serves pages of a cached
 * moving report view and drops the cache once the pages run out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.Log;
using Kingdee.BOS.NotePrinting.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
	/// <summary>
	/// Holds per-call state in instance fields, so each load call resets only _approveLineFilter,
	/// _forMerged and _attachmentInfos before filling them again.
	/// </summary>
	public class BusinessDataHandler
	{

		#region 字段
		/// <summary>
		/// Filled by InitFieldInfos from fields flagged IsWatermark; CreateCellValueInfos appends
		/// their values to the head of each HeadEntity, and GetSubBusinessInfo adds their
		/// appearance control keys to the loaded fields.
		/// </summary>
		private List<FieldCellInfo> _watermarkInfos = new List<FieldCellInfo>();    // 水印
		/// <summary>
		/// Rendered as the "ApproveLine" entry list, whose rows come from approval line data
		/// narrowed by _approveLineFilter.
		/// </summary>
		private List<FieldCellInfo> _approveLineInfos = new List<FieldCellInfo>();  // 审批记录
		/// <summary>
		/// Rendered as the "WorkflowDiscuss" entry list, one row per discussion record of the bill.
		/// </summary>
		private List<FieldCellInfo> _discussInfos = new List<FieldCellInfo>();      // 审批意见
		/// <summary>
		/// Appended to the bill head; GetWorkflowNodeValueInfos runs one node query per distinct
		/// lowercased field key.
		/// </summary>
		private List<FieldCellInfo> _workflowNodeInfos = new List<FieldCellInfo>(); // 流程节点
		/// <summary>
		/// Keyed by lowercased entity key for which FlagConst.IsAttachmentKey holds, matched
		/// case-insensitively; InitFieldInfos replaces the whole dictionary on each call instead of
		/// appending.
		/// </summary>
		private Dictionary<string, List<FieldCellInfo>> _attachmentInfos = new Dictionary<string, List<FieldCellInfo>>(StringComparer.OrdinalIgnoreCase);    // 附件
		/// <summary>
		/// Created once in the constructor for CTX and FormId; every metadata, bill, permission and
		/// temporary-table query in this class goes through it.
		/// </summary>
		private AbstractDataProvider _dataProvider;
		/// <summary>
		/// Set at the start of each load; it switches on bill merging, the bill-number-first
		/// default entry order and the rewriting of entry rows to the first bill's primary key.
		/// </summary>
		private bool _forMerged;
		/// <summary>
		/// Reset to empty per load and set only by ParseEntryFilters when a raw filter is addressed
		/// to "ApproveLine"; the last such filter wins.
		/// </summary>
		private String _approveLineFilter;
		#endregion

		#region 属性
		public Context CTX { get; set; }
		public string FormId { get; set; }
		public FormMetadata FormMetadata { get; set; }
		/// <summary>
		/// Read through FormMetadata on every access, so all helpers see whatever metadata is
		/// current.
		/// </summary>
		public BusinessInfo BusinessInfo { get { return FormMetadata.BusinessInfo; } }
		#endregion
		/// <summary>
		/// CTX and FormId must be assigned before the provider is built, because the provider and
		/// the metadata load both take them.
		/// </summary>
		public BusinessDataHandler(Context ctx, string formId)
		{
			this.CTX = ctx;
			this.FormId = formId;


			_dataProvider = new DataProviderOnServer(CTX, FormId);
			this.FormMetadata = _dataProvider.GetFormMetadata(FormId);
		}

		#region 加载数据
		/// <summary>
		/// 获取当前单据单个或多个表单数据
		/// </summary>
		/// <param name="fieldInfos">字段解析信息</param>
		/// <param name="pks">单据内码</param>
		/// <param name="forMerged"></param>
		/// <returns></returns>
		public List<BillEntryValueInfo> LoadCellValueInfos(List<FieldCellInfo> fieldInfos, object[] pks, bool forMerged, bool forExport = false, List<string> rawEntryFilters = null, Dictionary<string, List<string>> selectedEntityIds = null)
		{
			// Logs the failure with the context and rethrows with throw; so the caller still gets
			// the original exception and stack trace.
			try
			{
				return LoadCellValueInfosInner(fieldInfos, pks, forMerged, forExport, rawEntryFilters, selectedEntityIds);
			}
			catch (Exception ex)
			{
				LoggerWithContext.Error(CTX, "ExcelPrint.BusinessDataHandler", "LoadCellValueInfos invoke error", ex);
				throw;
			}
		}

		private List<BillEntryValueInfo> LoadCellValueInfosInner(List<FieldCellInfo> fieldInfos, object[] pks, bool forMerged, bool forExport = false, List<string> rawEntryFilters = null, Dictionary<string, List<string>> selectedEntityIds = null)
		{
			// Both per-call fields are reset first because ParseEntryFilters and the merge helpers
			// read them later in this call.
			this._approveLineFilter = string.Empty;
			this._forMerged = forMerged;
			// InitFieldInfos edits the caller's list in place; after it only regular fields of
			// real entities remain in fieldInfos.
			InitFieldInfos(fieldInfos);

			foreach (var fieldInfo in fieldInfos)
			{
				// Fields with a blank FieldKey keep whatever Field they already carry.
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldInfo.FieldKey))
				{
					fieldInfo.Field = this.BusinessInfo.GetField(fieldInfo.FieldKey);
				}
			}

			List<DynamicObject> billDatas;
			BusinessInfo bsInfo = null;
			// For model types other than 100 and 400, the pks array carries a cache key rather
			// than bill ids, and only its first element is read; an empty array makes First throw.
			if (this.FormMetadata.ModelTypeId != 100 && this.FormMetadata.ModelTypeId != 400)
			{
				bsInfo = BusinessInfo;
				//动态表单,特殊处理
				if (this.FormMetadata.ModelTypeId == 500)
				{
					// Model type 500 requires the cached object to be a DynamicObject;
					// LoadDynamicFormDataCache throws otherwise.
					billDatas = LoadDynamicFormDataCache(ObjectUtils.GetString(pks.First()));
				}
				else 
				{
					var cacheKey = ObjectUtils.GetString(pks.First());
					// Each LoadDataCache call consumes one read from the cache counter, so reading
					// the same key again may find it cleared.
					var cacheData = LoadDataCache(cacheKey);
					if (cacheData is IMoveReportView)
					{
						// A cached moving report view is handled entirely by ViewDataHandler and
						// none of the steps below run.
						return new ViewDataHandler().LoadCellValueInfos((IMoveReportView)cacheData, fieldInfos, this._forMerged);
					}
					
					if (cacheData is DynamicObject)
					{
						billDatas = new List<DynamicObject>() { cacheData as DynamicObject };
					}
					else
					{
						// Any other cached object is handed to DataSetHandler through an as cast
						// to DataSet, and this method returns its result directly.
						return new DataSetHandler(CTX, FormMetadata).LoadCellValueInfos(fieldInfos, cacheData as DataSet, this._forMerged);
					}
				}
			}
			else
			{
				//需动态获取一次主表数据,只根据打印字段来获取主表数据,故还是用动态类型取
				bsInfo = GetSubBusinessInfo(fieldInfos);
				billDatas = _dataProvider.GetBusinessData(pks, bsInfo.GetDynamicObjectType()).ToList();
			}

			// 按传入的单据内码顺序重排单据数据，未匹配的数据追加在后
			if ((this.FormMetadata.ModelTypeId == 100 || this.FormMetadata.ModelTypeId == 400) &&
				!billDatas.IsEmpty() &&
				!pks.IsEmpty() &&
				billDatas[0] != null &&
				billDatas[0].DynamicObjectType.Properties.ContainsKey("Id"))
			{
				List<DynamicObject> newOrderBillDate = new List<DynamicObject>();
				Dictionary<string, DynamicObject> keyValuePairs = billDatas
					.GroupBy(x => ObjectUtils.Object2String(x["Id"]))
					.ToDictionary(x => x.Key, x => x.First());
				foreach (object pk in pks)
				{
					string pkId = ObjectUtils.Object2String(pk);
					if (keyValuePairs.ContainsKey(pkId))
					{
						newOrderBillDate.Add(keyValuePairs[pkId]);
						keyValuePairs.Remove(pkId);
					}
				}

				if (!newOrderBillDate.IsEmpty())
				{
					if (keyValuePairs.Count > 0)
					{
						newOrderBillDate.AddRange(keyValuePairs.Values);
					}
					billDatas = newOrderBillDate;
				}
			}
			// Snapshot of the separate bills before any merge; JoinStringForMerge later reads each
			// bill's own head from it.
			List<DynamicObject> tmpOrderBillDatas = new List<DynamicObject>(billDatas);
			if (this._forMerged && billDatas.Count > 1)
			{
				//合并单据数据到一张单据DynamicObject表单中
				billDatas = this.SortBillDataForMerged(billDatas);
				// Taken after the sort, so joined head strings follow the descending bill number
				// order used for merging.
				tmpOrderBillDatas = new List<DynamicObject>(billDatas);
				// Leaves billDatas with a single bill that holds the entry rows of all bills.
				this.MergeBillDatasInOne(billDatas);
			}

			if (this.FormMetadata.ModelTypeId == 100 || this.FormMetadata.ModelTypeId == 400)
			{
				// rawEntryFilters is passed by ref so a null list from the caller becomes a new
				// list when entity ids were selected.
				this.MergeEntryFilters(bsInfo, ref rawEntryFilters, selectedEntityIds);
				// Runs after the merge, so in merged mode the filtered rows are regrouped under
				// the single merged bill.
				this.FilterAndSortEntryDatas(bsInfo, pks.Select(p => p.ToString()).ToList(), billDatas, fieldInfos, rawEntryFilters);
			}

			// Field permissions are loaded for every requested pk, even in merged mode where only
			// one bill is built.
			Dictionary<string, List<FieldAuthResult>> allAllowFieldList = GetAllowFieldList(pks.Select(p => p.ToString()).ToArray());
			Tuple<bool, Field> useOrgFilterAndOrgField = GetseOrgFilterAndOrgField();

			// One image cache instance is shared by every handler created in this call.
			ConcurrentDictionary<string, byte[]> fileImageCache = new ConcurrentDictionary<string, byte[]>();
			// Grouped by EntityKey as given, with a case-sensitive key comparison, unlike the
			// lowercased grouping in CreateCellValueInfos.
			Dictionary<string, List<FieldCellInfo>> dctFields = fieldInfos.GroupBy(f => f.EntityKey).ToDictionary(g => g.Key, g => g.ToList());
			#region 填充数据
			List<BillEntryValueInfo> retData = new List<BillEntryValueInfo>();
			foreach (DynamicObject data in billDatas)
			{

				FormDataHandler handler = CreateFormDataHandler(data, forExport, dctFields, fileImageCache, allAllowFieldList, useOrgFilterAndOrgField);
				retData.Add(this.CreateCellValueInfos(fieldInfos, handler));
			}
			#endregion

			// In merged mode retData has one element, and the selected head fields of it are
			// overwritten with the joined values of all bills.
			if (this._forMerged)
			{
				//合并头表打印数据到ValueInfo中
				List<FieldCellInfo> headFields = fieldInfos.Where(f => f.Field != null && (f.Field.Entity is HeadEntity || f.Field.Entity is SubHeadEntity)
					&& f.JoinStringWhenMergePrint).ToList();
				if (headFields.Count > 0)
				{
					BillEntryValueInfo retFirstData = retData.First();
					this.JoinStringForMerge(retFirstData, tmpOrderBillDatas, headFields, allAllowFieldList, useOrgFilterAndOrgField);

				}
			}

			return retData;
		}

		/// <summary>
		/// Returns an empty list when there is no "CacheKey" parameter; "MoveReportEachCount"
		/// defaults to 0 when missing.
		/// </summary>
		public List<Tuple<DataTable, DataTable>> GetMoveReportData(Dictionary<string, string> dicParams, int handleIndex)
		{
			List<Tuple<DataTable, DataTable>> ret = new List<Tuple<DataTable, DataTable>>();
			if (dicParams.IsEmpty() || !dicParams.ContainsKey("CacheKey"))
			{
				return ret;
			}

			var cacheKey = dicParams["CacheKey"];

			int moveReportEachCount = 0;
			if (dicParams.ContainsKey("MoveReportEachCount")) {
				moveReportEachCount = ObjectUtils.Object2Int(dicParams["MoveReportEachCount"]);
			}

			// Reads without the counter, so repeated page requests see the same cached view.
			var cacheData = LoadMoveDataCache(cacheKey, false);
			if (cacheData is IMoveReportView)
			{
				ViewDataHandler viewDataHandler = new ViewDataHandler();
				ret = viewDataHandler.GetMoveReportDatas((IMoveReportView)cacheData, moveReportEachCount, handleIndex);
			}
			else
			{
				throw new KDException("GetMoveReportData", ResManager.LoadKDString("分页账表取数失败，缓存数据非分页报表视图对象。", "00222215000036544", SubSystemType.BOS));
			}

			// The cache is dropped when a page comes back empty or short. Example: each count 50
			// and 30 tables returned clear it; with each count 0 only an empty result clears it.
			if (ListUtils.IsEmpty(ret) || (moveReportEachCount > 0 && ret.Count < moveReportEachCount))
			{
				LoadMoveDataCache(cacheKey, true);
			}

			return ret;
		}

		/// <summary>
		/// 获取已缓存的数据(移动报表)
		/// </summary>
		/// <param name="cacheKey"></param>
		private object LoadMoveDataCache(string cacheKey, bool isForceClear)
		{
			var appKey = "ExcelPrint";
			var counterKey = cacheKey + "Counter";
			if (isForceClear)
			{
				CacheUtil.ClearCache(CTX.GetAreaCacheKey(), appKey, cacheKey);
				CacheUtil.ClearCache(CTX.GetAreaCacheKey(), appKey, counterKey);
				return null;
			}
			var cacheData = CacheUtil.GetCache(CTX.GetAreaCacheKey(), appKey, cacheKey);
			return cacheData;
		}

		/// <summary>
		/// 获取已缓存的数据(动态表单打印）
		/// </summary>
		/// <param name="cacheKey"></param>
		private List<DynamicObject> LoadDynamicFormDataCache(string cacheKey)
		{
			var dataHandler = LoadDataCache(cacheKey) as DynamicObject;
			if (dataHandler == null)
			{
				throw new ArgumentNullException("DynamicFormDataCache", "获取数据失败。使用Excel打印时请确保系统处于正常登陆状态且页面没有被关闭。");
			}
			return new List<DynamicObject>() { dataHandler };
		}

		/// <summary>
		/// Allows a limited number of reads per cached object. The counter lives under cacheKey
		/// plus "Counter" and defaults to 1 when absent. Example: counter 2 means the first read
		/// stores 1 and the second read clears both entries. The data is fetched before clearing,
		/// so the last read still returns it.
		/// </summary>
		private object LoadDataCache(string cacheKey)
		{
			var appKey = "ExcelPrint";
			var counterKey = cacheKey + "Counter";
			var counter = ObjectUtils.Object2Int(CacheUtil.GetCache(CTX.GetAreaCacheKey(), appKey, counterKey), 1);
			var cacheData = CacheUtil.GetCache(CTX.GetAreaCacheKey(), appKey, cacheKey);
			counter--;
			if (counter == 0)
			{
				CacheUtil.ClearCache(CTX.GetAreaCacheKey(), appKey, cacheKey);
				CacheUtil.ClearCache(CTX.GetAreaCacheKey(), appKey, counterKey);
			}
			else
			{
				CacheUtil.SetCache(CTX.GetAreaCacheKey(), appKey, counterKey, counter);
			}
			return cacheData;
		}
		#endregion

		#region 字段解析
		/// <summary>
		/// The special field lists are appended to, not replaced, while the caller's list is
		/// stripped of those fields.
		/// </summary>
		private void InitFieldInfos(List<FieldCellInfo> fieldInfos)
		{
			this._watermarkInfos.AddRange(fieldInfos.Where(f => f.IsWatermark));
			this._approveLineInfos.AddRange(fieldInfos.Where(f => f.IsApproveLine));
			this._discussInfos.AddRange(fieldInfos.Where(f => f.IsDiscuss));
			this._workflowNodeInfos.AddRange(fieldInfos.Where(f => f.IsWorkflowNode));

			fieldInfos.RemoveAll(f => f.IsWatermark);
			fieldInfos.RemoveAll(f => f.IsApproveLine);
			fieldInfos.RemoveAll(f => f.IsDiscuss);
			fieldInfos.RemoveAll(f => f.IsWorkflowNode);
			fieldInfos.RemoveAll(f => ObjectUtils.IsNullOrEmptyOrWhiteSpace(f.EntityKey));
			// Attachment fields are captured before the last RemoveAll, which drops any field
			// whose key is not an Entity of the form.
			this._attachmentInfos = fieldInfos.GroupBy(f => f.EntityKey.ToLower())
				.Where(g => FlagConst.IsAttachmentKey(g.Key))
				.ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
			fieldInfos.RemoveAll(f => this.BusinessInfo.GetElement(f.EntityKey) as Entity == null);
		}

		/// <summary>
		/// Overwrites each existing head cell of the merged result with the string values of all
		/// bills joined by the field's separator. Example: separator "," and bill values "X" and
		/// "Y" give "X,Y". A null cell adds an empty string. The Select is deferred, so a new set
		/// of handlers is built for each head field.
		/// </summary>
		private void JoinStringForMerge(BillEntryValueInfo retData, List<DynamicObject> allDatas, List<FieldCellInfo> headFields, Dictionary<string, List<FieldAuthResult>> allAllowFieldList, Tuple<bool, Field> useOrgFilterAndOrgField)
		{
			IEnumerable<FormDataHandler> formDataHandlers = allDatas.Select(d => this.CreateFormDataHandler(d));
			foreach (var field in headFields)
			{
				CellValueInfo curValue = retData.GetCellValueInfo(field);
				if (curValue != null)
				{
					string joinValue = string.Join(field.JoinSeparator,
						formDataHandlers.Select(h => h.CreateCellValueInfo(field, h.GetEntityData(field.Field.Entity) as DynamicObject))
						.Select(v => v == null ? "" : v.GetStringValueWithoutTH()));
					curValue.Value = joinValue;
				}
			}
		}
		#endregion

		#region 获取表单数据
		/// <summary>
		/// Applies each optional setting only when it is supplied. Permissions are looked up by the
		/// handler's primary key, and a missing entry leaves BillAllowFieldList null. Image caching
		/// runs only when both the cache and the grouped fields are given.
		/// </summary>
		private FormDataHandler CreateFormDataHandler(DynamicObject billData, bool forExport = true,
			Dictionary<string, List<FieldCellInfo>> dctFields = null, ConcurrentDictionary<string, byte[]> fileImageCache = null,
			Dictionary<string, List<FieldAuthResult>> allAllowFieldList = null,
			Tuple<bool, Field> useOrgFilterAndOrgField = null)
		{
			FormDataHandler handler = new FormDataHandler(this.CTX, this.FormMetadata, billData);
			handler.IsForExportAction = forExport;
			if (allAllowFieldList != null)
			{
				allAllowFieldList.TryGetValue(handler.GetPKValue(), out var billFieldList);
				handler.BillAllowFieldList = billFieldList;
			}
			if (useOrgFilterAndOrgField != null)
			{
				handler.UseOrgFilterAndOrgField = useOrgFilterAndOrgField;
			}
			if (fileImageCache != null && dctFields != null)
			{
				handler.PictureCache = fileImageCache;
				handler.CacheImage(dctFields);
			}
			return handler;
		}
		#endregion

		#region 辅助方法
		/// <summary>
		/// 获取单据所有的分录，以及它们之间的关系
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, List<string>> GetEntryLevel()
		{
			var ret = this.BusinessInfo.Entrys.FindAll(e => e as HeadEntity != null || e as SubHeadEntity != null || (e as EntryEntity != null && !(e as SubEntryEntity != null)))
				.ToDictionary(e => e.Key, e => new List<string>(), StringComparer.OrdinalIgnoreCase);

			for (int i = 0; i < ret.Count; i++)
			{
				// Index-based access is used because the loop assigns values while walking the
				// keys; replacing a value does not change the key order.
				var key = ret.Keys.ElementAt(i);
				ret[key] = this.BusinessInfo.Entrys.FindAll(e => e is SubEntryEntity && (e as SubEntryEntity).ParentEntityKey.EqualsIgnoreCase(key))
					.Select(e => e.Key).ToList();
			}

			return ret;
		}
		/// <summary>
		/// 获得最新的单据编号或内码值
		/// </summary>
		/// <param name="pks"></param>
		/// <returns></returns>
		public string GetLatestBillNoOrPkValue(string[] pks)
		{
			var billNoField = this.BusinessInfo.GetBillNoField();
			if (billNoField != null)
			{
				BusinessInfo subInfo = this.BusinessInfo.GetSubBusinessInfo(new List<string>() { billNoField.Key });
				var billDatas = _dataProvider.GetBusinessData(pks, subInfo.GetDynamicObjectType()).ToList();
				var latestData = this.SortBillDataForMerged(billDatas).First();
				return latestData[latestData.DynamicObjectType.PrimaryKey.Name].ToString();
			}
			else
			{
				if (this.BusinessInfo.GetForm().PkFieldType == EnumPkFieldType.String)
				{
					// String keys are compared with the default string order; numeric keys are
					// compared as Int64. Example: "9" sorts after "10", so "9" is returned, while
					// as numbers 10 wins. An empty array makes First throw.
					return pks.OrderByDescending(p => p.ToString()).First();
				}
				else
				{
					return pks.OrderByDescending(p => Convert.ToInt64(p)).First();
				}
			}
		}
		/// <summary>
		/// 获取单据每一个表单对应的类型
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, int> GetFormEntityType()
		{
			Dictionary<string, int> ret = this.BusinessInfo.Entrys.ToDictionary(e => e.Key.ToLower(), e =>
			{
				if (e is HeadEntity)
				{
					return 34;
				}
				else if (e is SubHeadEntity)
				{
					return 38;
				}
				else if (e is SubEntryEntity)
				{
					return 60502;
				}
				else if (e is EntryEntity)
				{
					return 35;
				}
				else
				{
					return e.ElementType;
				}
			}, StringComparer.OrdinalIgnoreCase);

			if (this.FormMetadata.ModelTypeId == 100
				|| this.FormMetadata.ModelTypeId == 400)
			{
				// For model types 100 and 400, a head's attachment key gets the code used for
				// entries and a top-level entry's attachment key gets the code used for
				// sub-entries, one level deeper than the owner.
				this.BusinessInfo.Entrys.ForEach(e =>
				{
					if (e is HeadEntity)
					{
						ret[FlagConst.GetAttachmentKey(e.Key)] = 35;
					}
					else if (e is EntryEntity && !(e is SubEntryEntity))
					{
						ret[FlagConst.GetAttachmentKey(e.Key)] = 60502;
					}
				});
			}

			// The fixed workflow and watermark keys are written last, so they override any entity
			// with the same key.
			ret["ApproveLine"] = 35;
			ret["WorkflowDiscuss"] = 35;
			ret["WorkflowNode"] = 34;
			//新增业务加载水印类型
			ret["WaterMark"] = 34;
			return ret;

		}

		/// <summary>
		/// 合并多个单据数据到一个DynamicObject中
		/// </summary>
		/// <param name="datas"></param>
		private void MergeBillDatasInOne(List<DynamicObject> datas)
		{
			List<Entity> entities = this.BusinessInfo.Entrys;
			DynamicObject firstBillData = datas[0];
			for (int i = 1; i < datas.Count; i++)
			{
				foreach (var entry in entities)
				{
					if (entry is EntryEntity
					 && !(entry is SubEntryEntity))
					{
						// Entries not present in the first bill's type are skipped, so their rows
						// from other bills are not merged.
						if (firstBillData.DynamicObjectType.Properties.ContainsKey(entry.DynamicObjectType.Name))
						{
							this.MergeEntryData(firstBillData, datas[i], entry.DynamicObjectType);
						}
					}
				}
			}
			datas.Clear();
			datas.Add(firstBillData);
		}

		/// <summary>
		/// 合入分录数据
		/// </summary>
		/// <param name="target"></param>
		/// <param name="source"></param>
		/// <param name="dataType"></param>
		private void MergeEntryData(DynamicObject target, DynamicObject source, DynamicObjectType dataType)
		{
			DynamicObjectCollection targetEntryData = target[dataType.Name] as DynamicObjectCollection;
			DynamicObjectCollection sourceEntryData = source[dataType.Name] as DynamicObjectCollection;
			foreach (var rowData in sourceEntryData)
			{
				targetEntryData.Insert(targetEntryData.Count, rowData);
			}
		}

		/// <summary>
		/// Sorts descending by the bill number string when every bill has a non-blank number;
		/// otherwise descending by primary key. Example: "B002", "B010", "B001" become "B010",
		/// "B002", "B001".
		/// </summary>
		private List<DynamicObject> SortBillDataForMerged(List<DynamicObject> datas)
		{
			Field billNo = this.BusinessInfo.GetBillNoField();
			if (billNo != null && billNo.DynamicProperty != null && billNo.DynamicProperty.Name != null)
			{
				var hasEmptyBillNo = datas.FindAll(d => d[billNo.DynamicProperty.Name] == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(d[billNo.DynamicProperty.Name].ToString())).Count > 0;
				if (!hasEmptyBillNo)
				{
					return datas.OrderByDescending(d => d[billNo.DynamicProperty.Name].ToString()).ToList();
				}
			}
			return datas.OrderByDescending(d => d[d.DynamicObjectType.PrimaryKey]).ToList();

		}

		/// <summary>
		/// Turns selected entry ids into raw filters of the form "key : pkField in (ids)". Example:
		/// key FEntity, pk FEntryID, ids 1 and 2 give "FEntity : FEntryID in (1,2)";
		/// ParseEntryFilters later splits this at the first colon.
		/// </summary>
		private void MergeEntryFilters(BusinessInfo bsInfo, ref List<string> rawEntryFilters, Dictionary<string, List<string>> selectedEntityIds)
		{
			if (selectedEntityIds == null) {
				return;
			}
			rawEntryFilters = rawEntryFilters ?? new List<string>();
			foreach (var kv in selectedEntityIds) {
				var entryKey = kv.Key;
				var selectedIds = kv.Value;
				var entity = bsInfo.GetEntity(entryKey);
				var strFilter = string.Format("{0} : {1} in ({2})", entryKey, entity.EntryPkFieldName, string.Join(",", selectedIds));
				rawEntryFilters.Add(strFilter);
			}
		}

		/// <summary>
		/// 根据打印机范围设置过滤分录数据
		/// </summary>
		/// <param name="bsInfo"></param>
		/// <param name="pks"></param>
		/// <param name="billDatas"></param>
		private void FilterAndSortEntryDatas(BusinessInfo bsInfo, List<string> pks, List<DynamicObject> billDatas, List<FieldCellInfo> fieldInfos, List<string> rawEntryFilters)
		{
			if (rawEntryFilters == null)
			{
				return;
			}
			var entryFilters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach(var filter in rawEntryFilters)
			{
				this.ParseEntryFilters(filter, entryFilters);
			}
			this.FilterAndSortEntryDatas(bsInfo, pks, billDatas, entryFilters);
		}

		/// <summary>
		/// 过滤并排序分录，仅负责执行单据分录的过滤和排序
		/// </summary>
		/// <param name="bsInfo"></param>
		/// <param name="billPks"></param>
		/// <param name="billDatas"></param>
		/// <param name="entryFilters"></param>
		private void FilterAndSortEntryDatas(BusinessInfo bsInfo, List<string> billPks, List<DynamicObject> billDatas, Dictionary<string, string> entryFilters)
		{
			//处理普通分录
			List<Entity> normalEntityList = bsInfo.Entrys.FindAll(e => e is EntryEntity && !(e is SubEntryEntity));
			// Sub-entries are processed after all top-level entries, so their parent rows are read
			// after the parents have been filtered.
			List<Entity> subEntityList = bsInfo.Entrys.FindAll(e => e is SubEntryEntity);

			//处理第一层分录
			foreach (var entry in normalEntityList)
			{
				FilterAndSortEntryData(entry, TryGetFilter(entryFilters, entry), billDatas, billPks);
			}

			//处理分录的子分录
			foreach (var entry in subEntityList)
			{
				FilterAndSortEntryData(entry, TryGetFilter(entryFilters, entry), billDatas, billPks);
			}
		}

		/// <summary>
		/// Returns null when the entry has no filter, which makes the default sequence order apply.
		/// </summary>
		private string TryGetFilter(Dictionary<string, string> entryFilters, Entity entry)
		{
			entryFilters.TryGetValue(entry.Key, out var entryFilter);
			return entryFilter;
		}

		/// <summary>
		/// 过滤并排序当前传入的指定分录
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="entryFilters"></param>
		/// <param name="billDatas"></param>
		/// <param name="billPks"></param>
		private void FilterAndSortEntryData(Entity entry, string entryFilters, List<DynamicObject> billDatas, List<string> billPks)
		{
			var rawEntryDatas = this.GetEntrysDatasGroupByParentPkValue(billDatas, entry);
			if (rawEntryDatas.All(datas => datas.Value.Count == 0))
			{
				return;
			}

			Form currentForm = this.BusinessInfo.GetForm();
			QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
			queryParam.FormId = this.FormId;
			queryParam.SelectItems.Add(new SelectorItemInfo(currentForm.PkFieldName));
			entry.AddNoteSelectedItem(queryParam.SelectItems);

			string primaryKeyFieldName = currentForm.PkFieldName;
			Entity parentEntity = null;
			if (entry is SubEntryEntity)
			{
				parentEntity = ((SubEntryEntity)entry).ParentEntity;
				parentEntity.AddNoteSelectedItem(queryParam.SelectItems);
				primaryKeyFieldName = parentEntity.EntryPkFieldName;
			}

			// Splits at "order by" in any case. Example: "F1 > 0 order by FSeq desc" gives filter
			// "F1 > 0 " and order " FSeq desc"; without it the default sequence order is used.
			var filterClauses = Regex.Split(ObjectUtils.GetString(entryFilters), "order by", RegexOptions.IgnoreCase);
			var queryFilter = filterClauses[0];
			var orderBy = this.GetDefaultOrderByString(entry as EntryEntity);
			if (filterClauses.Length > 1)
			{
				orderBy = filterClauses[1];
			}

			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(queryFilter) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(orderBy))
			{
				return;
			}
			queryParam.FilterClauseWihtKey = queryFilter;
			queryParam.OrderByClauseWihtKey = orderBy;

			try
			{
				var filtedEntryDatas = this._dataProvider.GetPrintDataByTemporaryTable(queryParam, string.Join(",", billPks),
					currentForm.PkFieldName, currentForm.PkFieldType);
				// After a merge all top-level rows live under the first bill, so each returned
				// row's form pk is rewritten to it for FilterEntryData to group them there.
				if (this._forMerged && !(entry is SubEntryEntity))
				{
					//多单据打印
					var firstBillPkValue = billDatas.First().DynamicObjectType.PrimaryKey.GetValue(billDatas.First());
					for (int i = 0; i < filtedEntryDatas.Count; i++)
					{
						filtedEntryDatas[i][currentForm.PkFieldName] = firstBillPkValue;
					}
				}

				FilterEntryData(entry, primaryKeyFieldName, rawEntryDatas, filtedEntryDatas);
			}
			catch (Exception ex)
			{
				// Any query or regrouping failure is rethrown as a plain Exception whose message
				// is wrapped in "${" and "}".
				throw new Exception(string.Format("{0}{1}{2}", "${", ex.Message, "}"));
			}
		}

		/// <summary>
		/// Builds "entryKey_seqKey", and in merged mode with a bill number field prefixes bill
		/// number and form pk descending. Example: FEntity, FSeq, FBillNo, FID give "FBillNo
		/// desc,FID desc,FEntity_FSeq". It is empty when there is no sequence field.
		/// </summary>
		private string GetDefaultOrderByString(EntryEntity entryEntity)
		{
			var orderBy = string.Empty;
			if (entryEntity != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryEntity.SeqFieldKey))
			{
				orderBy = string.Format("{0}_{1}", entryEntity.Key, entryEntity.SeqFieldKey);
				if (this._forMerged)
				{
					Field billNo = this.BusinessInfo.GetBillNoField();
					if (billNo != null)
					{
						orderBy = string.Format("{0} desc,{1} desc,{2}", billNo.Key, this.BusinessInfo.GetForm().PkFieldName, orderBy);
					}
				}
			}
			return orderBy;
		}

		/// <summary>
		/// Replaces each parent's rows with those the query returned, in query order. Example:
		/// parent 1 with rows a, b, c and query rows (1,c), (1,a) ends with c, a. Parents the query
		/// did not return end empty, and query rows unknown to the loaded data are skipped.
		/// </summary>
		private void FilterEntryData(Entity entry, string parentPkField, Dictionary<string, DynamicObjectCollection> rawEntryDatas, DynamicObjectCollection filteredDatas)
		{
			Dictionary<string, List<string>> newDataRelation = new Dictionary<string, List<string>>();
			foreach (DynamicObject data in filteredDatas)
			{
				var parentPkValue = data[parentPkField].ToString();
				var entryPkValue = data[entry.EntryPkFieldName].ToString();
				if (!newDataRelation.ContainsKey(parentPkValue))
				{
					newDataRelation.Add(parentPkValue, new List<string>());
				}
				newDataRelation[parentPkValue].Add(entryPkValue);
			}

			var rawDatas = new Dictionary<string, DynamicObject>();
			foreach (var entryPkValueDataPair in rawEntryDatas)
			{
				var rowDatas = entryPkValueDataPair.Value;
				foreach (var rowData in rowDatas)
				{
					// Dictionary.Add throws if two loaded rows share a primary key across parents.
					rawDatas.Add(rowData[rowData.DynamicObjectType.PrimaryKey].ToString(), rowData);
				}
			}

			foreach (var entryDataPair in rawEntryDatas)
			{
				var rowDatas = entryDataPair.Value;
				// The collection is the live one held by the bill, so clearing and refilling it
				// changes the bill data itself.
				rowDatas.Clear();
				if (newDataRelation.TryGetValue(entryDataPair.Key, out var datasPkValues))
				{
					foreach (var pkValue in datasPkValues)
					{
						if (rawDatas.ContainsKey(pkValue))
						{
							rowDatas.Add(rawDatas[pkValue]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Keys each parent object's primary key string to its collection for this entry; the
		/// values are the bill's own collections, not copies.
		/// </summary>
		private Dictionary<string, DynamicObjectCollection> GetEntrysDatasGroupByParentPkValue(List<DynamicObject> billDatas, Entity entry)
		{
			var entryData = FormDataHandler.GetParentEntryDatas(billDatas, entry as EntryEntity);
			return entryData.ToDictionary(data => data[data.DynamicObjectType.PrimaryKey.Name].ToString(),
				data => data[entry.DynamicProperty.Name] as DynamicObjectCollection);
		}

		/// <summary>
		/// Expects "entityKey : expression" and splits at the first colon; text without a colon is
		/// ignored. For an entry, field tokens are rewritten to query keys and the result is stored
		/// or combined per entry. For "ApproveLine", tokens become plain field keys and the result
		/// replaces _approveLineFilter.
		/// </summary>
		private void ParseEntryFilters(string rawFilters, Dictionary<string, string> dctFilters)
		{
			var index = rawFilters.IndexOf(":");
			if (index > -1)
			{
				string entityKey = rawFilters.Substring(0, index).Trim();
				var queryFilter = rawFilters.Substring(index + ":".Length).Trim();
				var entry = this.BusinessInfo.Entrys.Find(e => e.Key.EqualsIgnoreCase(entityKey) && e is EntryEntity);

				if (entry != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(queryFilter))
				{
					var fieldInfos = FieldCellInfo.Parse(queryFilter, this.BusinessInfo);
					var isEntryBillNoUsed = false;

					foreach (var fieldInfo in fieldInfos)
					{
						string queryFilterParam = "";

						// Sequence fields are queried as "entryKey_seqKey", base data fields with
						// a property as "field.property", and all other fields by their key.
						if (entry.SeqFieldKey.EqualsIgnoreCase(fieldInfo.FieldKey))
						{
							queryFilterParam = string.Format("{0}_{1}", entry.Key, fieldInfo.FieldKey);
							isEntryBillNoUsed = true;
						}
						else
						{
							if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldInfo.PropertyKey))
							{
								queryFilterParam = fieldInfo.FieldKey;
							}
							else if (fieldInfo.Field is BaseDataField)
							{                            
								queryFilterParam = string.Format("{0}.{1}", fieldInfo.FieldKey, fieldInfo.PropertyKey);
							}
							else
							{
								queryFilterParam = fieldInfo.FieldKey;
							}
						}
						queryFilter = queryFilter.Replace(fieldInfo.FullKey, queryFilterParam);
					}

					if (!isEntryBillNoUsed && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entry.SeqFieldKey))
					{
						// A sequence key written as plain text, not as a token, is also mapped.
						// The casing found at its first case-insensitive match is replaced
						// wherever it occurs.
						int start = queryFilter.IndexOf(entry.SeqFieldKey, StringComparison.OrdinalIgnoreCase);
						if (start > -1)
						{
							string findValue = queryFilter.Substring(start, entry.SeqFieldKey.Length);
							queryFilter = queryFilter.Replace(findValue, string.Format("{0}_{1}", entry.Key, entry.SeqFieldKey));
						}
					}

					// A second filter for the same entry is ANDed after the existing clause, and
					// the existing order by is kept at the end. Example: existing "A=1" and new
					// "B=2" give "A=1 AND B=2".
					if (dctFilters.ContainsKey(entry.Key))  //同一个分录，已经有过滤了
					{
						var originFilter = dctFilters[entry.Key];
						var orginFiltedClauses = Regex.Split(ObjectUtils.GetString(originFilter), "order by", RegexOptions.IgnoreCase);  //依次为FilterClause，OrderBy。
						var orginFilterClauseWithKey = orginFiltedClauses[0];
						var orginOrderByClauseWithKey = string.Empty;
						if (orginFiltedClauses.Length > 1)
						{
							orginOrderByClauseWithKey = orginFiltedClauses[1];
						}
						var newFilter = string.Empty;
						if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(orginFilterClauseWithKey))
						{
							newFilter = queryFilter;
						}
						else
						{
							newFilter = string.Format("{0} AND {1}", orginFilterClauseWithKey, queryFilter);
						}
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orginOrderByClauseWithKey))
						{
							newFilter = string.Format("{0} order by {1}", newFilter, orginOrderByClauseWithKey);
						}
						dctFilters[entry.Key] = newFilter;
					}
					else
					{
						dctFilters[entry.Key] = queryFilter;
					}
				}
				else if (entityKey.EqualsIgnoreCase("ApproveLine"))
				{
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(queryFilter))
					{
						var fieldInfos = FieldCellInfo.Parse(queryFilter);
						foreach (var fieldInfo in fieldInfos)
						{
							queryFilter = queryFilter.Replace(fieldInfo.FullKey, fieldInfo.FieldKey);
						}
						this._approveLineFilter = queryFilter;
					}
				}
			}
		}

		/// <summary>
		/// Returns whether organization filtering is in use together with the organization field;
		/// when the key does not resolve to a field, the result is (false, null).
		/// </summary>
		public Tuple<bool,Field> GetseOrgFilterAndOrgField()
        {
			string sOrgKey = String.Empty;
			bool isUseOrgFilter = Kingdee.BOS.Core.Permission.Utils.IsUseOrgFilter(ref sOrgKey, this.FormMetadata.BusinessInfo);
			var sOrgField = this.BusinessInfo.GetField(sOrgKey);
			return sOrgField != null ? new Tuple<bool, Field>(isUseOrgFilter, sOrgField) : new Tuple<bool, Field>(false, null);
		}

		/// <summary>
		/// Duplicate pks are collapsed before one BusinessObject per pk is built with the form's
		/// id, permission flag and subsystem. Visibility permissions are then requested in a single
		/// provider call.
		/// </summary>
		private Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(params string[] pks)
		{
			HashSet<string> set = new HashSet<string>();
			foreach (string pk in pks)
			{
				set.Add(pk);
			}

			List<BusinessObject> bizObjs = new List<BusinessObject>();
			var currForm = this.BusinessInfo.GetForm();
			foreach (string pk in set)
			{
				BusinessObject bizObj = new BusinessObject() { Id = currForm.Id, pkId = pk, PermissionControl = currForm.SupportPermissionControl, SubSystemId = currForm.SubsysId };
				bizObjs.Add(bizObj);
			}

			var retDct = this._dataProvider.GetAllowFieldList(bizObjs, FieldInv.VisInv);
			return retDct;
		}

		/// <summary>
		/// 创建单据分录数据
		/// </summary>
		/// <param name="fieldInfos"></param>
		/// <param name="formDataHandler"></param>
		/// <returns></returns>
		private BillEntryValueInfo CreateCellValueInfos(List<FieldCellInfo> fieldInfos, FormDataHandler formDataHandler)
		{
			string primaryKey = formDataHandler.GetPKValue();
			BillEntryValueInfo retData = new BillEntryValueInfo(primaryKey);
			retData.Number = formDataHandler.GetBillNo();
			var group = fieldInfos.GroupBy(f => f.EntityKey.ToLower()).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
			foreach (var kv in group)
			{
				var entry = this.BusinessInfo.GetEntity(kv.Key);
				if (entry == null)
				{
					continue;
				}
				if (entry is HeadEntity || entry is SubHeadEntity)
				{
					var currentEntityData = formDataHandler.GetEntityData(entry) as DynamicObject;
					if (retData.Head == null)
					{
						retData.Head = new List<SimpleCellValueInfo>();
					}
					retData.Head.AddRange(CreateHeadValueInfos(kv.Value, currentEntityData, formDataHandler));
					if (entry is HeadEntity)
					{
						retData.Head.AddRange(this._watermarkInfos.Select(f => new SimpleCellValueInfo(formDataHandler.CreateCellValueInfo(f, currentEntityData))));
						List<BillEntryValueInfo> attachValueInfos = this.CreateHeadAttachmentValueInfos(entry, primaryKey);
						if (attachValueInfos != null && attachValueInfos.Count > 0)
						{
							retData.Entry[FlagConst.GetAttachmentKey(entry.Key)] = attachValueInfos;
						}
					}
				}
				else if (entry is EntryEntity && !(entry is SubEntryEntity))
				{
					var entryData = formDataHandler.GetEntityData(entry) as DynamicObjectCollection;
					var bizEntityData = CreateEntryValueInfos(entry as EntryEntity, kv.Value, entryData, formDataHandler);
					retData.Entry[entry.Key] = bizEntityData;
					FillSubEntryValueInfos(entry as EntryEntity, group, formDataHandler, bizEntityData);

					FillEntryAttachmentValueInfos(entry, primaryKey, bizEntityData);
				}
			}
			if (this._approveLineInfos.Count > 0)
			{
				// The "WorkflowNode" selector makes GetWorkflowEntryValueInfos read approval line
				// data with the current _approveLineFilter.
				retData.Entry["ApproveLine"] = GetWorkflowEntryValueInfos("WorkflowNode", primaryKey, this._approveLineInfos);
			}
			if (this._discussInfos.Count > 0)
			{
				retData.Entry["WorkflowDiscuss"] = GetWorkflowEntryValueInfos("WorkflowDiscuss", primaryKey, this._discussInfos);
			}
			if (this._workflowNodeInfos.Count > 0)
			{
				retData.Head.AddRange(GetWorkflowNodeValueInfos(primaryKey, this._workflowNodeInfos));
			}
			return retData;

		}

		/// <summary>
		/// 填充分录附件数据
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="billId"></param>
		/// <param name="entryDatas"></param>
		private void FillEntryAttachmentValueInfos(Entity entity, string billId, List<BillEntryValueInfo> entryDatas)
		{
			if (entryDatas.Count == 0)
			{
				return;
			}

			List<FieldCellInfo> attachmentFields;
			if (this._attachmentInfos.TryGetValue(FlagConst.GetAttachmentKey(entity.Key), out attachmentFields))
			{
				var entryIds = entryDatas.Select(d => d.PrimaryKey).ToList();
				var entityAttachmentDatas = this.CreateEntityAttachmentValueInfos(entity, billId, entryIds);
				if (entityAttachmentDatas != null && entityAttachmentDatas.Count > 0)
				{
					List<BillEntryValueInfo> entryAttachmentValues;
					foreach (BillEntryValueInfo data in entryDatas)
					{
						if (entityAttachmentDatas.TryGetValue(data.PrimaryKey, out entryAttachmentValues) && entryAttachmentValues != null && entryAttachmentValues.Count > 0)
						{
							data.Entry[FlagConst.GetAttachmentKey(entity.Key)] = entryAttachmentValues;
						}
					}
				}
			}
		}

		/// <summary>
		/// 获取分录的附件数据
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="billId"></param>
		/// <returns></returns>
		private Dictionary<string, List<BillEntryValueInfo>> CreateEntityAttachmentValueInfos(Entity entity, string billId, List<string> entryIds)
		{
			List<FieldCellInfo> fieldInfos;
			if (this._attachmentInfos.TryGetValue(FlagConst.GetAttachmentKey(entity.Key), out fieldInfos))
			{
				var handler = new AttachmentInfoHandler(this.CTX, this.BusinessInfo);
				return handler.LoadEntryAttachmentValueInfoGroup(entity, fieldInfos, billId, entryIds);
			}
			return null;
		}

		/// <summary>
		/// 获取单据头附件数据
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="billId"></param>
		/// <returns></returns>
		private List<BillEntryValueInfo> CreateHeadAttachmentValueInfos(Entity entity, string billId)
		{
			List<FieldCellInfo> fieldInfos;
			if (this._attachmentInfos.TryGetValue(FlagConst.GetAttachmentKey(entity.Key), out fieldInfos))
			{
				var handler = new AttachmentInfoHandler(this.CTX, this.BusinessInfo);
				return handler.LoadHeadAttachmentValueInfo(entity, fieldInfos, billId);
			}
			return null;
		}

		/// <summary>
		/// 获取流程节点数据
		/// </summary>
		/// <param name="billId"></param>
		/// <param name="fields"></param>
		/// <returns></returns>
		private List<SimpleCellValueInfo> GetWorkflowNodeValueInfos(string billId, List<FieldCellInfo> fields)
		{
			var groups = fields.GroupBy(f => f.FieldKey.ToLower());
			var valueInfos = new List<SimpleCellValueInfo>();
			foreach (var group in groups)
			{
				DynamicObjectCollection datas = ExcelPrintExtUtils.GetNodeData(this.CTX, this.FormMetadata, billId, group.Key);
				if (datas != null && datas.Count > 0)
				{
					valueInfos.AddRange(group.Select(@field => GetGetWorkflowFieldValue("", datas[0], @field)));
				}
			}

			return valueInfos;
		}


		/// <summary>
		/// The entity key selects the data source: approval lines or discussion records, and any
		/// other key gives an empty list. Each row becomes an entry whose pk and number are its
		/// zero-based index, so three rows are keyed "0", "1" and "2".
		/// </summary>
		private List<BillEntryValueInfo> GetWorkflowEntryValueInfos(string entityKey, string billId, List<FieldCellInfo> fields)
		{
			List<BillEntryValueInfo> retDatas = new List<BillEntryValueInfo>();
			DynamicObjectCollection dataCollection = null;
			if (entityKey.EqualsIgnoreCase("WorkflowNode"))
			{
				dataCollection = ExcelPrintExtUtils.GetApproveLineData(this.CTX, this.FormMetadata, billId, _approveLineFilter);
			}
			else if (entityKey.EqualsIgnoreCase("WorkflowDiscuss"))
			{
				dataCollection = ExcelPrintExtUtils.GetDiscussData(this.CTX, this.FormMetadata, billId);
			}
			if (dataCollection != null && dataCollection.Count > 0)
			{
				for (int i = 0; i < dataCollection.Count; i++)
				{
					var nodeData = dataCollection[i];
					var cntStr = i.ToString();
					BillEntryValueInfo entryData = new BillEntryValueInfo(cntStr);
					entryData.Number = cntStr;
					entryData.PrimaryKey = cntStr;
					entryData.Head.AddRange(fields.Select(@field => GetGetWorkflowFieldValue(entityKey, nodeData, @field)));
					retDatas.Add(entryData);
				}
			}
			return retDatas;
		}

		/// <summary>
		/// Looks up the property by FieldKey and falls back to PropertyKey only when FieldKey is
		/// missing. With neither, the cell keeps a null value. A non-blank value that
		/// DateTime.TryParse accepts is stored as a DateTime with the fixed display format.
		/// </summary>
		private SimpleCellValueInfo GetGetWorkflowFieldValue(string entityKey, DynamicObject nodeData, FieldCellInfo @field)
		{
			CellValueInfo cellVal = new CellValueInfo();
			cellVal.CellInfo = @field;

			if (!nodeData.DynamicObjectType.Properties.TryGetValue(@field.FieldKey, out var property) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(@field.PropertyKey))
			{
				nodeData.DynamicObjectType.Properties.TryGetValue(@field.PropertyKey, out property);
			}

			if (property != null)
			{
				var val = property.GetValueFast(nodeData);
				cellVal.Value = val;

				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ObjectUtils.GetString(val)) && DateTime.TryParse(ObjectUtils.GetString(val), out DateTime dt))
				{
					cellVal.Value = dt;
					cellVal.DataFormat = "yyyy/MM/dd HH:mm:ss";
				}
			}

			return new SimpleCellValueInfo(cellVal);
		}

		/// <summary>
		/// 填充子分录数据
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="fieldInfos"></param>
		/// <param name="formDataHandler"></param>
		/// <param name="entryDatas"></param>
		/// <param name="depth"></param>
		private void FillSubEntryValueInfos(EntryEntity entry, Dictionary<string, List<FieldCellInfo>> fieldInfos,
			FormDataHandler formDataHandler,
			List<BillEntryValueInfo> entryDatas, int depth = 1)
		{
			List<SubEntryEntity> subEntrys = this.GetSubEntrys(entry.Key);
			foreach (var subEntry in subEntrys )
			{
				if (fieldInfos.ContainsKey(subEntry.Key))
				{
					foreach (BillEntryValueInfo data in entryDatas)
					{
						var entryData = formDataHandler.GetSubEntryEntityData(subEntry, data.PrimaryKey);
						if (entryData != null)
						{
							var bizEntityData = this.CreateEntryValueInfos(subEntry, fieldInfos[subEntry.Key], entryData, formDataHandler);
							data.Entry[subEntry.Key] = bizEntityData as List<BillEntryValueInfo>;
							int currentDepth = depth;//用局部变量,否则相同查询引用会不断修改值
							RecursionLimitUtils.Run(ref currentDepth, 100, "BusinessDataHandler.FillSubEntryValueInfos", null);
							this.FillSubEntryValueInfos(subEntry as EntryEntity, fieldInfos, formDataHandler, bizEntityData, currentDepth); 
						}
					}
				}
			}
		}


		/// <summary>
		/// Returns only direct children of the given entry key, matched case-insensitively.
		/// </summary>
		private List<SubEntryEntity> GetSubEntrys(string key)
		{
			return this.BusinessInfo.Entrys.Where(e => e is SubEntryEntity && (e as SubEntryEntity).ParentEntityKey.EqualsIgnoreCase(key))
				.Cast<SubEntryEntity>().ToList();
		}

		/// <summary>
		/// Fills one sub-entry level for each parent row without recursing into deeper sub-entries.
		/// </summary>
		private void FillSubEntryValueInfos(SubEntryEntity subEntry, List<FieldCellInfo> fields, FormDataHandler formDataHandler, List<BillEntryValueInfo> parentValueInfos)
		{
			foreach (BillEntryValueInfo parentValueInfo in parentValueInfos)
			{
				DynamicObjectCollection datas = formDataHandler.GetSubEntryEntityData(subEntry, parentValueInfo.PrimaryKey);
				if (datas != null)
				{
					parentValueInfo.Entry[subEntry.Key] = CreateEntryValueInfos(subEntry, fields, datas, formDataHandler);
				}
			}
		}

		/// <summary>
		/// 获取单据头值
		/// </summary>
		/// <param name="fields"></param>
		/// <param name="data"></param>
		/// <param name="formDataHandler"></param>
		/// <returns></returns>
		private List<SimpleCellValueInfo> CreateHeadValueInfos(List<FieldCellInfo> fields, DynamicObject data, FormDataHandler formDataHandler)
		{
			List<SimpleCellValueInfo> values = new List<SimpleCellValueInfo>();
			foreach (FieldCellInfo f in fields)
			{
				values.Add(new SimpleCellValueInfo(formDataHandler.CreateCellValueInfo(f, data)));
			}

			return values;
		}

		/// <summary>
		/// 创建分录值
		/// </summary>
		/// <param name="entryEntity"></param>
		/// <param name="fields"></param>
		/// <param name="datas"></param>
		/// <param name="formDataHandler"></param>
		/// <returns></returns>
		private List<BillEntryValueInfo> CreateEntryValueInfos(EntryEntity entryEntity, List<FieldCellInfo> fields, DynamicObjectCollection datas, FormDataHandler formDataHandler)
		{
			List<BillEntryValueInfo> retData = new List<BillEntryValueInfo>();
			if (datas != null)
			{
				foreach (DynamicObject rowData in datas)
				{
					BillEntryValueInfo vData = new BillEntryValueInfo(formDataHandler.GetPKValue(rowData));
					vData.Number = formDataHandler.GetSeq(entryEntity, rowData);

					//流程任务单据的分录主键为空，导致单据无法打印保存。所以添加一个默认值
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(vData.PrimaryKey) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(vData.Number))
					{
						vData.PrimaryKey = vData.Number;
					}

					vData.Head = CreateHeadValueInfos(fields, rowData, formDataHandler);
					retData.Add(vData);
				}
			}
			return retData;
		}
		/// <summary>
		/// 根据解析字段获取所有实体字段，主实体，附属实体，多级辅助资料字段
		/// 按需取数
		/// </summary>
		/// <param name="fieldInfos"></param>
		/// <returns></returns>
		private BusinessInfo GetSubBusinessInfo(List<FieldCellInfo> fieldInfos)
		{
			var groupedFields = fieldInfos.Where(f => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(f.FieldKey))
				.GroupBy(f => f.FieldKey).Select(g => g);
			List<string> fieldKeys = new List<string>();
			Dictionary<string, List<string>> baseDataInfos = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			foreach (var group in groupedFields)
			{
				var fld = this.BusinessInfo.GetField(group.Key);
				if (fld != null)
				{
					fieldKeys.Add(group.Key);
					if (fld as DecimalField != null
						|| fld as AmountDisplayField != null
						|| fld as BasePropertyField != null)
					{
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fld.ControlFieldKey))
						{
							fieldKeys.Add(fld.ControlFieldKey);
							if (fld as BasePropertyField != null)
							{
								if (!baseDataInfos.ContainsKey(fld.ControlFieldKey) || baseDataInfos[fld.ControlFieldKey] == null)
								{
									baseDataInfos[fld.ControlFieldKey] = new List<string>();
								}
								//收集基础资料属性的名称，用于注册自动加入到动态类型中
								baseDataInfos[fld.ControlFieldKey].Add(((BasePropertyField)fld).SrcDisplayFieldName);
							}
						}
					}
					else if (fld as BaseDataField != null)
					{
						foreach (var fInfo in group)
						{
							//此处排除 比如：物料.编码 这种取多属性的情况
							if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fInfo.PropertyKey))
							{
								if (!baseDataInfos.ContainsKey(group.Key) || baseDataInfos[fld.Key] == null)
								{
									baseDataInfos[fld.Key] = new List<string>();
								}

								//收集基础资料属性的名称，用于注册自动加入到动态类型中
								baseDataInfos[fld.Key].Add(fInfo.PropertyKey);
							}
						}
					}
					else if (fld as RelatedFlexGroupField != null)
					{
						//若为辅助资料类型,则取RelatedBaseDataFlexGroupField  的属性类型
						var relatedBaseDataFlexGroupField = ((RelatedFlexGroupField)fld).RelatedBaseDataFlexGroupField;

						if (!fieldKeys.Contains(relatedBaseDataFlexGroupField))
							fieldKeys.Add(relatedBaseDataFlexGroupField);
						continue;
					}
				}
			}

			string orgFieldKey = Kingdee.BOS.Core.Permission.Utils.GetOrgFieldKey(this.BusinessInfo);
			if (!string.IsNullOrWhiteSpace(orgFieldKey))
			{
				fieldKeys.Add(orgFieldKey);
			}

			foreach (Entity entry in this.BusinessInfo.Entrys)
			{
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(entry.SeqFieldKey))
				{
					var earlyHandFirstField = entry.Fields.FirstOrDefault();
					if (earlyHandFirstField != null)
					{
						fieldKeys.Add(earlyHandFirstField.Key);
					}
				}
			}
			var billNoField = this.BusinessInfo.GetBillNoField();
			if (billNoField != null)
			{
				fieldKeys.Add(billNoField.Key);
			}
			foreach (var watermarkInfo in this._watermarkInfos)
			{
				var waterMarkAppearance = this.FormMetadata.GetLayoutInfo().GetAppearance(watermarkInfo.FieldKey) as WaterMarkAppearance;
				if (waterMarkAppearance != null)
				{
					fieldKeys.Add(waterMarkAppearance.ControlKey);
				}
			}

			// RegistBaseDataProperty edits fields of this result, so it works on the output of
			// ObjectUtils.CreateCopy rather than directly on the info GetSubBusinessInfo returned.
			var retBsInfo = ObjectUtils.CreateCopy(this.BusinessInfo.GetSubBusinessInfo(fieldKeys)) as BusinessInfo;

			this.RegistBaseDataProperty(retBsInfo, baseDataInfos);

			return retBsInfo;
		}

		/// <summary>
		/// 动态加载基础资料相关字段
		/// </summary>
		/// <param name="bsInfo"></param>
		/// <param name="baseDataInfos"></param>
		private void RegistBaseDataProperty(BusinessInfo bsInfo, Dictionary<string, List<string>> baseDataInfos)
		{
			bool flag = false;
			foreach (KeyValuePair<string, List<string>> kvp in baseDataInfos)
			{
				BaseDataField basedata = bsInfo.GetField(kvp.Key) as BaseDataField;
				if (RegistBaseDataProperty(basedata, kvp.Value))
				{
					flag = true;
				}
			}
			if (flag)
			{
				bsInfo.GetDynamicObjectType(true);
			}
		}

		/// <summary>
		/// 动态修改基础资料字段的扩展数据类型。
		/// 允许Copy基础资料扩展类型基础上注册一个属性,该操作不要共享,必须重新Copy,以免取不到数据
		/// </summary>
		/// <param name="bdField"></param>
		/// <param name="propertyKeys"></param>
		private bool RegistBaseDataProperty(BaseDataField bdField, List<string> propertyKeys)
		{
			bool flag = false;
			if (bdField != null
				&& bdField.LookUpObject != null
				&& propertyKeys != null && propertyKeys.Count > 0)
			{
				var refPropKeys = bdField.GetRefPropertyKeys();
				var formMetadata = this._dataProvider.GetFormMetadata(bdField.LookUpObject.FormId);
				var refBsInfo = formMetadata.BusinessInfo;
				foreach (var propKey in propertyKeys)
				{
					var field = refBsInfo.GetField(propKey);
					if (field != null && !refPropKeys.Contains(field.Key))
					{
						refPropKeys.Add(field.Key);
						flag = true;
					}

					if (field as DecimalField != null
					|| field as AmountDisplayField != null
					|| field as BasePropertyField != null)
					{
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.ControlFieldKey))
						{
							var controlField = refBsInfo.GetField(field.ControlFieldKey);
							if (controlField != null && !refPropKeys.Contains(controlField.Key))
							{
								refPropKeys.Add(controlField.Key);
								flag = true;
							}
						}
					}
				}
				if (flag)
				{
					bdField.RefFormDynamicObjectType = formMetadata.BusinessInfo.GetSubBusinessInfo(refPropKeys).GetDynamicObjectType(true);
				}
			}
			return flag;
		}

		/// <summary>
		/// 按连续号排序节点数据
		/// </summary>
		/// <param name="billDatas"></param>
		private void SortEntryDataBySeq(List<DynamicObject> billDatas)
		{
			var entities = this.BusinessInfo.Entrys.FindAll(e => e is EntryEntity);
			foreach (var data in billDatas)
			{
				foreach (var entity in entities)
				{
					if (entity is SubEntryEntity)
					{
						var subEntry = entity as SubEntryEntity;
						var parentEntry = subEntry.ParentEntity;
						if (parentEntry != null)
						{
							if (data.DynamicObjectType.Properties.ContainsKey(parentEntry.DynamicProperty.Name))
							{
								var parentData = data[parentEntry.DynamicProperty.Name];
								if (parentData != null)
								{
									DynamicObjectCollection parentEntryDatas = parentData as DynamicObjectCollection;
									foreach (DynamicObject rowData in parentEntryDatas)
									{
										this.SortEntryDataBySeq(entity as EntryEntity, rowData);
									}
								}
							}
						}
					}
					else
					{
						this.SortEntryDataBySeq(entity as EntryEntity, data);
					}
				}
			}
		}

		/// <summary>
		/// 按连续号排序分录数据
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="parentData"></param>
		private void SortEntryDataBySeq(EntryEntity entry, DynamicObject parentData)
		{
			if (parentData != null && parentData.DynamicObjectType.Properties.ContainsKey(entry.DynamicProperty.Name))
			{
				var datasObj = parentData[entry.DynamicProperty.Name];
				if (datasObj != null)
				{
					DynamicObjectCollection entryData = datasObj as DynamicObjectCollection;
					if (entryData != null && entryData.Count > 1 && entry.SeqDynamicProperty != null)
					{
						DynamicObject[] tempArray = new DynamicObject[entryData.Count];
						// Rows are copied out first because the collection is cleared and refilled
						// with the same row objects.
						entryData.CopyTo(tempArray, 0);

						List<DynamicObject> sortedData = tempArray.OrderBy(d => Convert.ToInt32(d[entry.SeqDynamicProperty.Name])).ToList();
						entryData.Clear();
						foreach (var rowData in sortedData)
						{
							entryData.Insert(entryData.Count, rowData);
						}
					}
				}
			}
		}
		#endregion
	}
}
