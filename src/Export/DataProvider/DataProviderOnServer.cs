/*
 * Serves an export and print pipeline on the server by implementing the AbstractDataProvider
 * overrides through platform service calls and BusinessDataHandler. Most service calls acquire a
 * service from ServiceFactory, make one call and release the service in a finally block. Cell
 * values for a form are loaded by BusinessDataHandler and returned as serialized bytes. For large
 * results, the batch loader writes those bytes to a temporary file keyed by an operation id and
 * hands them out one chunk per call. Export file names are built from bill numbers and template
 * names, optionally replaced by dynamic names that the print service computes.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.ExcelPrint;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.ExcelPrint;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Objects.UserManager;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelPrint.Core.Export.DataHandler;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Models.Template;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using AttachmentFieldMetadata = Kingdee.BOS.Core.Metadata.FieldElement.AttachmentField;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataProvider
{
    public class DataProviderOnServer : AbstractDataProvider
    {
        public DataProviderOnServer(Context ctx, string formId) : base(ctx, formId)
        {
        }

        /// <summary>
        /// Loads the metadata of the given base data form and scans every entity for image-like
        /// fields. It returns one dictionary per match, holding the field's display name, key and
        /// property name. The result is an empty list when no entity has such fields.
        /// </summary>
        public override List<Dictionary<string, string>> GetAllImageFieldInBaseData(string baseDataId)
        {
            var form = GetFormMetadata(baseDataId);

            List<Dictionary<string, string>> imageFields = new List<Dictionary<string, string>>();
            // Entrys covers the header as well as the entries, so image fields anywhere on the
            // form are collected in entity order.
            foreach (Entity entity in form.BusinessInfo.Entrys)
            {
                // 添加字段编码
                imageFields.AddRange(entity.Fields
                                           .Where(f => f is ImageFileServerField || f is PictureField || f is ImageField)
                                           .Select(f => new Dictionary<string, string>()
                                           {
                                               { "Name", f.Name.ToString() },
                                               { "Key", f.Key },
                                               { "PropName", f.PropertyName }
                                           }));
            }
            return imageFields;
        }

        public override Dictionary<string, List<FieldAuthResult>> GetAllowFieldList(IEnumerable<BusinessObject> lstBizObjects,
                                                                                    FieldInv fieldInv)
        {
            // The permission service is released in the finally block, so it is closed even when
            // the query throws.
            IPermissionService service = ServiceFactory.GetPermissionService(this.CTX);
            try
            {
                return service.GetAllowFieldList(this.CTX, lstBizObjects, fieldInv);
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        public override DynamicObject[] GetBusinessData(object[] pkArray, DynamicObjectType type)
        {
            IViewService viewService = ServiceFactory.GetViewService(this.CTX);
            try
            {
                // Loads the full data objects for the given primary keys, shaped by the supplied
                // dynamic object type.
                DynamicObject[] viewService2 = viewService.Load(this.CTX, pkArray, type);
                return viewService2;
            }
            finally
            {
                ServiceFactory.CloseService((object)viewService);
            }
        }

        public override Dictionary<string, List<string>> GetEntryLevel()
        {
            // A fresh handler is built per call for the current form; no handler state is kept
            // between calls.
            BusinessDataHandler handler = new BusinessDataHandler(CTX, this.FormId);
            return handler.GetEntryLevel();
        }

        public override Dictionary<string, int> GetFormEntityType()
        {
            BusinessDataHandler handler = new BusinessDataHandler(CTX, this.FormId);
            return handler.GetFormEntityType();
        }

        /// <summary>
        /// Downloads a file's bytes from the file server by its id. Any failure is logged under the
        /// ExcelPrint category and turned into a null return instead of an exception, so callers
        /// must check for null.
        /// </summary>
        public override byte[] GetFileData(string fileId)
        {
            try
            {
                TFileInfo fileInfo = new TFileInfo()
                {
                    FileId = fileId,
                    CTX = CTX
                };
                return new UpDownloadService().GetFileData(fileInfo);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(CTX, "ExcelPrint", "GetFileData", ex);
                return null;
            }
        }

        /// <summary>
        /// Loads metadata for formId, optionally for a layout view, and casts it to FormMetadata.
        /// The cast yields null when the loaded metadata is of another kind. The service is closed
        /// in every case.
        /// </summary>
        public override FormMetadata GetFormMetadata(string formId, string layoutViewId = null, bool bRuntime = true)
        {
            IMetaDataService service = ServiceFactory.GetMetaDataService(this.CTX);
            try
            {
                AbstractBusinessMetadata abstractBusinessMetadata = service.Load(this.CTX, formId, layoutViewId, bRuntime);
                return abstractBusinessMetadata as FormMetadata;
            }
            catch
            {
                throw;
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        /// <summary>
        /// Loads a note print template's metadata by its id and returns null when the loaded object
        /// is not a NotePrintMetadata.
        /// </summary>
        public override NotePrintMetadata GetNotePrintMetadata(string templateId)
        {
            IMetaDataService service = ServiceFactory.GetMetaDataService(this.CTX);
            try
            {
                var metadata = service.Load(this.CTX, templateId, null);
                return metadata as NotePrintMetadata;
            }
            catch
            {
                throw;
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        /// <summary>
        /// Delegates to the handler to pick, from the given primary keys, the latest bill number or
        /// key value to use for a merged print.
        /// </summary>
        public override string GetPkValueForMerge(string[] pks)
        {
            var handler = new BusinessDataHandler(this.CTX, this.FormId);
            return handler.GetLatestBillNoOrPkValue(pks);
        }

        /// <summary>
        /// Fetches the rows to print for the joined primary key list via the print service's
        /// temporary table query, with the primary key field name and type supplied by the caller.
        /// </summary>
        public override Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection GetPrintDataByTemporaryTable(
            QueryBuilderParemeter queryParameter,
            string pkIds, string PKName, EnumPkFieldType PkFieldType)
        {
            IPrintService service = ServiceFactory.GetPrintService(this.CTX);
            try
            {
                return service.GetPrintDataByTemporaryTable(this.CTX, queryParameter, pkIds, PKName, PkFieldType);
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        public override string GetPrintLicenseWatermark() => GetPrintLicenseWatermarkExt(CTX);

        /// <summary>
        /// Takes the field layout as a serialized byte array, loads the cell values through the
        /// handler and serializes the result back to bytes for transport.
        /// </summary>
        public override byte[] LoadCellValueInfos(byte[] fieldInfos, object[] pks, bool forMerged, bool forExport = false,
                                                  List<string> rawEntryFilters = null,
                                                  Dictionary<string, List<string>> selectedEntityIds = null)
        {
            var handler = new BusinessDataHandler(CTX, this.FormId);
            var datas = handler.LoadCellValueInfos(ObjectUtils.GetObject(fieldInfos) as List<FieldCellInfo>, pks, forMerged,
                                               forExport,
                                               rawEntryFilters, selectedEntityIds);
            return ObjectUtils.GetObjectSream(datas);
        }

        public override LoadDataResult LoadCellValueInfosInBatch(LoadDataParameter parameter) => LoadCellValueInfosInBatchCore(parameter);

        /// <summary>
        /// Returns a watermark text derived from the print license type: a localized resource
        /// string for the Free and TimeLimit types and an empty string for any other type. It is
        /// static so that it can be called with any context, and GetExcelNPWatermarkConfig uses it
        /// as the base watermark text.
        /// </summary>
        public static string GetPrintLicenseWatermarkExt(Context ctx)
        {
            IPrintService service = ServiceFactory.GetPrintService(ctx);
            try
            {
                PrintLic license = service.GetPrintLicense(ctx);
                string str = "";
                switch (license.LicType)
                {
                    case PrintLicType.Free:
                        str = ResManager.LoadKDString("演示版", "002014030024265", SubSystemType.BOS);
                        break;
                    case PrintLicType.TimeLimit:
                        str = ResManager.LoadKDString("限时许可", "002014000004857", SubSystemType.BOS);
                        break;
                }
                return str;
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        public override DateTime GetSystemDateTime()
        {
            ITimeService service = ServiceFactory.GetTimeService(this.CTX);
            try
            {
                return service.GetSystemDateTime(this.CTX);
            }
            finally
            {
                ServiceFactory.CloseService((object)service);
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from each sub-entry key to its parent entity key. For any
        /// model type other than 400 it also maps the attachment key of each plain entry (an
        /// EntryEntity that is not a SubEntryEntity) back to that entry's key, so attachment data
        /// can be placed under its owning entry.
        /// </summary>
        public override Dictionary<string, string> GetSubEntryParentKey()
        {
            var metaData = this.GetFormMetadata(FormId);

            Dictionary<string, string> ret = metaData.BusinessInfo.Entrys
                                 .Where(e => e is SubEntryEntity)
                                 .ToDictionary(e => e.Key, e => (e as SubEntryEntity).ParentEntityKey,
                                               StringComparer.OrdinalIgnoreCase);
            // Because of the second operand, this branch runs whenever ModelTypeId is not 400,
            // whatever the first test says.
            if (metaData.ModelTypeId == 100 || metaData.ModelTypeId != 400)
            {
                metaData.BusinessInfo.Entrys.ForEach(e =>
                {
                    if (e is EntryEntity && !(e is SubEntryEntity))
                    {
                        // The indexer assignment overwrites rather than throws if the generated
                        // attachment key already exists in the map.
                        ret[FlagConst.GetAttachmentKey(e.Key)] = e.Key;
                    }
                });
            }
            return ret;
        }

        /// <summary>
        /// Uses the workflow assembly's ServiceFactory, not the BOS one, for both getting and
        /// closing the service.
        /// </summary>
        public override List<NotePrintProcess> GetNotePrintProcessListByIdList(List<string> formIds)
        {
            var contract = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetWorkflowModelService(this.CTX);
            try
            {
                var printFlgIdSet = contract.GetNotePrintProcessListByIdList(this.CTX, formIds);
                return printFlgIdSet;
            }
            finally
            {
                Kingdee.BOS.Workflow.Contracts.ServiceFactory.CloseService(contract);
            }
        }

        /// <summary>
        /// Static helper that loads attachment rows for the given attachment keys through the print
        /// service, using the business info and query parameters the caller supplies.
        /// </summary>
        public static DynamicObjectCollection LoadAttachment(Context ctx,
                                                                BusinessInfo info,
                                                                List<AttachmentKey> attachementKeys,
                                                                QueryBuilderParemeter queryParam)
        {
            IPrintService service = ServiceFactory.GetPrintService(ctx);
            try
            {
                return service.LoadAttachment(ctx, info, attachementKeys, queryParam);
            }
            finally
            {
                ServiceFactory.CloseService(service);
            }
        }

        /// <summary>
        /// Returns the template rows for the given ids, or whatever the service gives back; callers
        /// read the FID and FNAME columns from these rows.
        /// </summary>
        public override DynamicObjectCollection GetExcelTemplate(List<string> templateIds)
        {
            DynamicObjectCollection result = null;
            var excelPrintService = ServiceFactory.GetExcelPrintService(this.CTX);
            try
            {
                result = excelPrintService.GetExcelTemplate(CTX, templateIds);  // 注意：这里就不用考虑list为空的情况，由调用方处理
            }
            finally
            {
                ServiceFactory.CloseService(excelPrintService);
            }
            return result;
        }


        /// <summary>
        /// Reads the stored note print parameters for this form and user as JSON and converts them
        /// into a settings dictionary.
        /// </summary>
        public override Dictionary<string, object> GetExcelPrintSetting(string formId, long userId)
        {
            var contract = ServiceFactory.GetPrintService(CTX);
            try
            {
                var json = contract.LoadNotePrintPara(CTX, formId, userId);
                return ExcelPrintUtils.LoadExcelPrintParamsFromJSON(json);
            }
            finally
            {
                ServiceFactory.CloseService(contract);
            }
        }

        /// <summary>
        /// Builds export file names keyed by "billKey_templateId". By default a name is
        /// "billNo_templateName", or "billNo_templateId" when the template has no name. When a
        /// dynamic name expression is given, the print service evaluates it for each bill and
        /// template pair, and the results replace the defaults. It returns null if the form, the
        /// bills or the templates cannot be loaded.
        /// </summary>
        public override Dictionary<string, string> GetExportDynamicFileNames(string formId, string[] billIds,
            string[] templateIds,
            string exportDynamicFileName)
        {
            var formMeta = this.GetFormMetadata(formId);
            if (formMeta == null) return null;

            var billDataAry = this.GetBusinessData(billIds, formMeta.BusinessInfo.GetDynamicObjectType());
            if (ListUtils.IsEmpty(billDataAry)) return null;

            var billDataDic = new Dictionary<string, DynamicObject>();
            foreach (var billData in billDataAry)
            {
                // Each bill is keyed by the string form of its first property value; the same key
                // is rebuilt from DataEntity[0] when dynamic results are matched back.
                billDataDic[ObjectUtils.Object2String(billData[0])] = billData;
            }

            var templateId2FileNameDic = new Dictionary<string, string>();
            var templateList = this.GetExcelTemplate(templateIds.ToList());
            if (templateList == null || templateList.Count == 0) return null;

            foreach (var template in templateList)
            {
                var templateId = ObjectUtils.Object2String(template["FID"]);
                // Replace removes ".xlsx" wherever it occurs in the name, so "Invoice.xlsx"
                // becomes "Invoice".
                var templateName = ObjectUtils.Object2String(template["FNAME"]).Replace(".xlsx", "");
                // The first row for a template id wins; blank ids or names are skipped, so those
                // templates fall back to their id in file names.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(templateId) &&
                    !ObjectUtils.IsNullOrEmptyOrWhiteSpace(templateName) &&
                    !templateId2FileNameDic.ContainsKey(templateId))
                    templateId2FileNameDic[templateId] = templateName;
            }
            //增加自定义属性判断
            var keyNumber = formMeta.BusinessInfo.GetBillNoField();
            // Uses the bill number field's property when the form has one, otherwise the Id
            // property.
            string propName = keyNumber == null ? "Id" : keyNumber.PropertyName;

            var fileNameDic = new Dictionary<string, string>();

            var listDynamicItem = new List<PrintDynamicItem>();
            var exprotFileNames = formMeta.BusinessInfo.GetForm().ExprotFileNames == null ? new List<ExprotFileName>() : formMeta.BusinessInfo.GetForm().ExprotFileNames;
            // Takes the first export file name setting whose template type is NotSelected, or
            // NotePrintTemplate with TemplateId "0" or equal (ignoring case) to the first
            // requested template id. Its DateFormat is passed to every dynamic item.
            var exportFileName = exprotFileNames.Find(t => (t.TemplateType == TemplateType.NotSelected || (t.TemplateType == TemplateType.NotePrintTemplate && (t.TemplateId == "0" || t.TemplateId.EqualsIgnoreCase(templateIds[0])))));
            foreach (var item in billDataDic.Keys)
            {
                DynamicObject dataEntity = billDataDic.ContainsKey(item) ? billDataDic[item] as DynamicObject : null;
                //从billDataDic中获取billno，可能对应多个tempid
                object billNo = dataEntity == null ? string.Empty : ((DynamicObject)dataEntity).DynamicObjectType.Properties.ContainsKey(propName) ? dataEntity[propName] : string.Empty;
                // Distinct stops a repeated template id from producing a duplicate dynamic item
                // for the same bill.
                foreach (var templateId in templateIds.Distinct())
                {
                    var templateName = templateId2FileNameDic.ContainsKey(templateId)
                        ? templateId2FileNameDic[templateId]
                        : string.Empty;
                    var tempidBill = item + "_" + templateId;
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(exportDynamicFileName))
                    {
                        PrintDynamicItem printDynamicItem = new PrintDynamicItem(dataEntity, formMeta.BusinessInfo, templateId, templateName, exportDynamicFileName, exportFileName != null ? exportFileName.DateFormat : null)
                        {
                            PrintUser = CTX.UserName
                        };
                        listDynamicItem.Add(printDynamicItem);
                    }

                    // Example: bill number SO001 with template "Invoice" gives "SO001_Invoice";
                    // with no template name and id 1001 it gives "SO001_1001".
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(templateName))
                        fileNameDic[tempidBill] = billNo + "_" + templateName;
                    else
                        fileNameDic[tempidBill] = billNo + "_" + templateId;
                }
            }
            if (listDynamicItem.Count > 0)
            {
                var printService = ServiceFactory.GetPrintService(CTX);
                try
                {
                    // The service fills DynamicResult on each item in place; the loop below reads
                    // those results back.
                    printService.RunDynamicItem(CTX, listDynamicItem);
                }
                finally
                {
                    ServiceFactory.CloseService(printService);
                }
                // Counts repeats of each dynamic name so that duplicates get a suffix. Three items
                // that all yield "Report" become "Report", "Report(1)" and "Report(2)".
                Dictionary<string, int> resultNames = new Dictionary<string, int>();
                foreach (var printDynamicItem in listDynamicItem)
                {
                    // Items with a blank result keep the default name set earlier.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(printDynamicItem.DynamicResult)
                        && printDynamicItem.DataEntity != null && printDynamicItem.TemplateId != null)
                    {
                        //执行完返回的DynamicResult
                        var tempidBill = ObjectUtils.Object2String(printDynamicItem.DataEntity[0]) + "_" +
                                         printDynamicItem.TemplateId;
                        var dynamicFileName = printDynamicItem.DynamicResult;
                        if (resultNames.ContainsKey(dynamicFileName))
                        {
                            resultNames[dynamicFileName]++;
                            dynamicFileName = string.Format("{0}({1})", dynamicFileName, resultNames[dynamicFileName]);
                        }
                        else
                        {
                            resultNames[dynamicFileName] = 0;
                        }
                        fileNameDic[tempidBill] = dynamicFileName;
                    }
                }
            }
            return fileNameDic;
        }

        /// <summary>
        /// Hands out serialized cell values in chunks of SplitDataSize kilobytes. On the first call
        /// for an OpId no temp file exists, so it loads the data. If the data fits in one chunk, it
        /// returns it at once, finished. Otherwise it writes the data to the OpId's temp file and
        /// returns the chunk at Offset. Later calls with the same OpId read the next chunk at the
        /// Offset the caller passes. The file is deleted once a read comes up short, so the next
        /// call with that OpId loads fresh data.
        /// </summary>
        private LoadDataResult LoadCellValueInfosInBatchCore(LoadDataParameter parameter)
        {
            LoadDataResult result = new LoadDataResult();
            string opId = parameter.OpId;
            int splitDataSize = parameter.SplitDataSize;
            long offset = parameter.Offset;

            // Creates the temp folder on demand so the File.Open with FileMode.Create below does
            // not fail on a missing directory.
            var path = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var fullName = GetCellValueInfoFilePath(path, opId);

            Action action = () =>
            {
                // Example: SplitDataSize 512 gives a 524288-byte buffer, and 1024 * SplitDataSize
                // is the chunk size throughout this method.
                byte[] data = new byte[1024 * splitDataSize];
                using (FileStream fs = File.Open(fullName, FileMode.Open, FileAccess.Read))
                {
                    // The stream has just been opened at position 0, so seeking from Current is
                    // the same as seeking from the start of the file.
                    fs.Seek(offset, SeekOrigin.Current);
                    // A read that fills less than the buffer is taken as the end of the data and
                    // marks the batch finished.
                    if (fs.Read(data, 0, data.Length) < data.Length)
                    {
                        //文件数据读完了吗
                        result.IsFinish = true;
                    }
                    result.IsSuccess = true;

                }
                result.CellValueInfos = data;
            };

            if (File.Exists(fullName))
            {
                action();
            }
            else
            {
                var handler = new BusinessDataHandler(CTX, this.FormId);
                List<FieldCellInfo> fieldInfos = null;
                // The JSON string form is preferred over the binary FieldInfos when both are
                // present.
                if (!StringUtils.IsEmpty(parameter.FieldInfosStr))
                {
                    //解决序列化对象中存在词典，导致JSON字符串长度超限后，进行分批获取数据时，导致单据体分录乱行的问题
                    fieldInfos = KDObjectConverter.DeserializeObject<List<FieldCellInfo>>(parameter.FieldInfosStr);
                }
                else
                {
                    fieldInfos = ObjectUtils.GetObject(parameter.FieldInfos) as List<FieldCellInfo>;
                }
                var data = ObjectUtils.GetObjectSream(handler.LoadCellValueInfos(fieldInfos, parameter.Pks,
                                                                       parameter.ForMerged,
                                                                       parameter.ForExport, parameter.RawEntryFilters, parameter.SelectedEntityIds));

                // Data that fits within one chunk is returned directly and never touches the disk.
                if (data.Length <= splitDataSize * 1024)
                {
                    result.CellValueInfos = data;
                    result.IsSuccess = true;
                    result.IsFinish = true;
                }
                else
                {
                    using (FileStream fs = File.Open(fullName, FileMode.Create, FileAccess.Write))
                    {
                        fs.Write(data, 0, data.Length);
                    }
                    action();
                }
            }

            if (result.IsFinish)
            {
                // File.Delete does not throw when the file is absent, which is the case when the
                // data was returned without a temp file.
                File.Delete(fullName);
            }

            return result;
        }

        /// <summary>
        /// Resolves "&lt;basePath&gt;/&lt;opId&gt;.cvi" to an absolute path and requires it to stay
        /// inside the base folder, comparing without case. An opId with ".." segments or a rooted
        /// path that lands outside that folder raises an ArgumentException. An empty basePath means
        /// the current directory.
        /// </summary>
        private static string GetCellValueInfoFilePath(string basePath, string opId)
        {
            // The trailing separator is normalized before being added back, so a sibling folder
            // whose name merely starts with the base name cannot pass the prefix check.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                                  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
            string fullName = Path.GetFullPath(Path.Combine(baseFull, opId + ".cvi"));
            if (!fullName.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid operation id.", "opId");
            }
            return fullName;
        }

        /// <summary>
        /// Same as LoadCellValueInfos, except the field layout arrives as a JSON string that is
        /// deserialized with KDObjectConverter.
        /// </summary>
        public override byte[] NewLoadCellValueInfos(LoadCellValueParameter Loadpara)
        {
            var handler = new BusinessDataHandler(CTX, this.FormId);
            //需反序列化对象

            List<FieldCellInfo> fieldInfos = KDObjectConverter.DeserializeObject<List<FieldCellInfo>>(Loadpara.FieldInfos);

            List<BillEntryValueInfo> myData = handler.LoadCellValueInfos(fieldInfos, Loadpara.Pks,
                                                                         Loadpara.ForMerged,
                                                                         Loadpara.ForExport, Loadpara.RawEntryFilters, Loadpara.SelectedEntityIds);

            return ObjectUtils.GetObjectSream(myData);
        }
        public override LoadDataResult NewLoadCellValueInfosInBatch(LoadDataParameter parameter) => LoadCellValueInfosInBatchCore(parameter);
        /// <summary>
        /// Passes the parameters and handle index through to the handler and returns its pairs of
        /// tables unchanged.
        /// </summary>
        public override List<Tuple<DataTable, DataTable>> GetMoveReportData(Dictionary<string, string> dicParams, int handleIndex)
        {
            var handler = new BusinessDataHandler(CTX, this.FormId);
            return handler.GetMoveReportData(dicParams, handleIndex);
        }
        /// <summary>
        /// Builds the watermark settings as JSON with the keys IsUserParamCtrl, WatermarkText and
        /// Opacity. The text starts as the license watermark, and the opacity defaults to 80. The
        /// global user watermark is added only when the platform parameter is on and the action is
        /// one of the five listed preview, print or pull actions.
        /// </summary>
        public override JSONObject GetExcelNPWatermarkConfig(ExcelPrintAction ePAction)
        {
            JSONObject config = new JSONObject();
            string key = "FExcelPrintWaterMark";
            var contract = ServiceFactory.GetSystemParameterService(CTX);
            var pValue = contract.GetParamter(CTX, 0, 0, "BOS_PlatformConfig", key, 0);
            ServiceFactory.CloseService((object)contract);
            // A missing or unparsable parameter value counts as false, so user-controlled
            // watermarks stay off.
            bool enableWaterMark = ObjectUtils.Object2Bool(pValue, false);

            string text = GetPrintLicenseWatermarkExt(CTX);
            double opacity = 80;
            bool isAllowAllWaterMarkUtil = false;
            switch (ePAction)
            {
                case ExcelPrintAction.Preview:
                case ExcelPrintAction.NewPreview:
                case ExcelPrintAction.ExcelPrint:
                case ExcelPrintAction.IFEPrint:
                case ExcelPrintAction.Pull:
                    isAllowAllWaterMarkUtil = true;
                    break;
                default:
                    isAllowAllWaterMarkUtil = false;
                    break;
            }
            bool isEnableUserParamCtrl = isAllowAllWaterMarkUtil && enableWaterMark;
            config.Add("IsUserParamCtrl", isEnableUserParamCtrl);
            if (isEnableUserParamCtrl)
            {
                var service = ServiceFactory.GetUserService(CTX);
                var extend = service.GetGlobalWatermarkConfig(CTX, null);
                ServiceFactory.CloseService((object)service);
                if (extend != null)
                {
                    // The user's watermark text is appended after the license text with one space;
                    // with an empty license text the result starts with that space.
                    text = string.Format("{0} {1}", text, extend.WatermarkText);
                    // Opacity from the config is treated as a fraction scaled to percent. Example:
                    // 0.3 becomes 30, which gives an opacity of 70. Values outside 0 to 100 after
                    // scaling leave the default 80.
                    var transparency = extend.Opacity * 100;
                    if (transparency >= 0 && transparency <= 100)
                    {
                        opacity = 100 - transparency;
                    }
                }
            }
            config.Add("WatermarkText", text);
            config.Add("Opacity", opacity);
            return config;
        }
    }

}
