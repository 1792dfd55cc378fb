/*
 * Holds one bill's export data as a tree: head cells kept as SimpleCellValueInfo items, and entry
 * rows that are themselves BillEntryValueInfo, so entries can nest sub-entries.
 * SimpleCellValueInfo saves each cell's PrimaryKey and then drops its cell info, so later lookups
 * depend on that key alone. GetCellValueInfo matches a field to a head value by key, ignoring
 * case, puts the field back as the cell info and turns byte-array values into image values.
 * GetEntry and GetParentValueInfos read the entry dictionary and return a new empty list when
 * nothing is found.
 */
using Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo;
using Kingdee.BOS.ExcelPrint.Core.Export.Template;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Export.DataHandler
{
    /// <summary>
    /// 单据数据
    /// </summary>
    [Serializable]
    public class BillEntryValueInfo
    {
        /// <summary>
        /// 单据内码
        /// </summary>
        public string PrimaryKey { get;set;  }
        /// <summary>
        /// 编码
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 头部信息
        /// </summary>
        public List<SimpleCellValueInfo> Head
        {
            get;
            set;
        }
        /// <summary>
        /// 明细信息
        /// </summary>
        public Dictionary<string, List<BillEntryValueInfo>> Entry
        {
            get;
            set;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="pkValue"></param>
        public BillEntryValueInfo(string pkValue)
        {
            this.PrimaryKey = pkValue;
            this.Head = new List<SimpleCellValueInfo>();
            // Keys compare ordinally ignoring case, so keys that differ only in case name the same
            // entry list.
            this.Entry = new Dictionary<string, List<BillEntryValueInfo>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取单元格的值
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public CellValueInfo GetCellValueInfo(FieldCellInfo field)
        {
            //单元格的内容，来自于head
            return GetCellValueInfo(field, this.Head);
        }


        public List<BillEntryValueInfo> GetEntry(string entryKey)
        {
            // A blank key gets a new empty list without a dictionary lookup.
            if (entryKey.IsNullOrEmptyOrWhiteSpace())
            {
                return new List<BillEntryValueInfo>();
            }
            return GetEntry(entryKey, this.Entry);
        }

        /// <summary>
        /// 根据单据体Key取明细
        /// </summary>
        /// <param name="entityKey">单据体Key</param>
        /// <param name="entries">存放明细的字典对象</param>
        /// <returns></returns>
        private List<BillEntryValueInfo> GetEntry(string entityKey, Dictionary<string, List<BillEntryValueInfo>> entries)
        {
            List<BillEntryValueInfo> values;
            // A missing key and a key mapped to null both fall through to a new empty list, so
            // callers can iterate the result without null checks.
            if (entries != null && entries.TryGetValue(entityKey, out values) && values != null)
            {
                return values;
            }
            return new List<BillEntryValueInfo>();
        }

        /// <summary>
        /// 根据单元格和数据集合，获取单元格对应的值
        /// </summary>
        /// <param name="field"></param>
        /// <param name="datas"></param>
        private CellValueInfo GetCellValueInfo(FieldCellInfo field, List<SimpleCellValueInfo> datas)
        {
            SimpleCellValueInfo valueInfo;
            if (datas != null)
            {
                // Takes the first head value whose non-blank PrimaryKey equals the field's key
                // ignoring case; items with a blank key never match, and later duplicates are
                // ignored.
                valueInfo = datas.Where(d => d != null && !d.PrimaryKey.IsNullOrEmptyOrWhiteSpace() && StringUtils.EqualsIgnoreCase(d.PrimaryKey, field.PrimaryKey)).ToList().FirstOrDefault();
                if (valueInfo != null && valueInfo.CellValueInfo != null)
                {
                    // The cell info was cleared when the SimpleCellValueInfo was built, so the
                    // requested field is put back; this changes the stored object, so a later
                    // lookup with another field overwrites it.
                    valueInfo.CellValueInfo.CellInfo = field;
                    //判断是否图片
                    if (valueInfo.CellValueInfo.Value is Byte[])
                    {
                        // A byte-array value is treated as a picture and returned as a new
                        // ImageValueInfo rather than the stored value.
                        return CreateImageValueInfo(valueInfo.CellValueInfo);
                    }
                    return valueInfo.CellValueInfo;
                }
            }

            // 未找到对应的实体数据， 返回空值的内容
            return new CellValueInfo()
            {
                CellInfo = field
            };
        }

        /// <summary>
        /// 生成图片的值
        /// </summary>
        /// <param name="cellValueInfo"></param>
        /// <returns></returns>
        private CellValueInfo CreateImageValueInfo(CellValueInfo cellValueInfo)
        {
            ImageValueInfo imageValueInfo = new ImageValueInfo();
            // On the path from GetCellValueInfo, CellInfo has just been set to the requested
            // FieldCellInfo, so this cast gets that field.
            FieldCellInfo fieldCellInfo = cellValueInfo.CellInfo as FieldCellInfo;
            imageValueInfo.Value = cellValueInfo.Value;
            bool compressValue = false;
            // DataFormat carries the compress flag as text; anything TryParse cannot read as a
            // boolean, such as null or "yes", leaves Compress false.
            bool.TryParse(cellValueInfo.DataFormat, out compressValue);
            imageValueInfo.Compress = compressValue;
            imageValueInfo.FillCell = fieldCellInfo.FillCell;
            return imageValueInfo;
        }

        /// <summary>
        /// Finds the entry list whose first row has a sub-entry under subEntryKey, that is, the
        /// parent list of that sub-entry; only each list's first row is checked, and the first
        /// match in enumeration order wins.
        /// </summary>
        public List<BillEntryValueInfo> GetParentValueInfos(string subEntryKey)
        {
            if (HasEntry(this.Entry))
            {
                var entrys = this.Entry.Where(entry => entry.Value.FirstOrDefault() != null &&
                                     HasEntry(entry.Value.First().Entry) &&
                                     entry.Value.First().Entry.ContainsKey(subEntryKey)).Select(entry => entry.Value);

                if (entrys.Count() > 0)
                {
                    return entrys.First();
                }
            }
            
            // No entries, or no list holding the sub-entry, gives a new empty list.
            return new List<BillEntryValueInfo>();
        }

        /// <summary>
        /// True only for a non-null dictionary with at least one key.
        /// </summary>
        private bool HasEntry(Dictionary<string, List<BillEntryValueInfo>> es)
        {
            return es != null && es.Count > 0;
        }

    }

    /// <summary>
    /// 简单的数据内容
    /// </summary>
    /// 
    [Serializable]
    public class SimpleCellValueInfo
    {

        /// <summary>
        /// Copied from the cell info at construction; stays null when the value or its cell info is
        /// null, and such items never match in GetCellValueInfo.
        /// </summary>
        public string PrimaryKey
        {
            get;
            set;
        }
        public CellValueInfo CellValueInfo
        {
            get;
            set;
        }

        public SimpleCellValueInfo(CellValueInfo cellValueInfo)
        {
            this.CellValueInfo = cellValueInfo;
            if (this.CellValueInfo != null && this.CellValueInfo.CellInfo != null)
            {
                // Clearing CellInfo after saving its key keeps the cell info out of the serialized
                // value; GetCellValueInfo later restores it from the requested field.
                this.PrimaryKey = this.CellValueInfo.CellInfo.PrimaryKey;
                //转成二进制流后，去除数据
                this.CellValueInfo.CellInfo = null;
            }
        }
    }
}
