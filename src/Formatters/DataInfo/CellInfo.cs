/*
 * Finds placeholder keys in worksheet cells or plain text and records each one with its position,
 * full placeholder text and number format. Cell scanning visits only string cells and groups the
 * records by a "row,column" location. It also marks records whose value must be built by replacing
 * the placeholder inside surrounding text. GetKeys does the text scanning on every path and is
 * also used by FieldCellInfo.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Util;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters.DataInfo
{
    [Serializable]
    public class CellInfo
    {
        public string Key { get; protected set; }
        public string FullKey { get; private set; }
        public int RowIndex { get; private set; }
        public int ColumnIndex { get; private set; }
        public bool FormatByReplaceKey { get; set; }
        public string Location { get; private set; }

        public int DataFormatId { get; private set; }

        public string PrimaryKey { get; set; }

        public CellInfo(string key, string fullKey, int rowIndex, int colIndex, int formatId)
        {
            this.Key = key;
            this.FullKey = fullKey;
            this.RowIndex = rowIndex;
            this.ColumnIndex = colIndex;
            // Location is "row,column", for example "3,5". It is the key for grouping cells and
            // part of PrimaryKey, which gives "${A.B}3,5" for that cell.
            this.Location = string.Format("{0},{1}", RowIndex, ColumnIndex);
            this.FormatByReplaceKey = false;
            this.DataFormatId = formatId;
            this.PrimaryKey = FullKey + Location;
        }

        public static Dictionary<string, List<CellInfo>> GetCellInfosGroupbyLocation(ISheet sheet, string startStr, string endStr)
        {
            Dictionary<string, List<CellInfo>> infos = new Dictionary<string, List<CellInfo>>(StringComparer.OrdinalIgnoreCase);
            // A null sheet yields an empty dictionary, and only string cells are scanned, so
            // numeric cells never produce keys.
            if (sheet != null)
            {
                foreach (IRow row in sheet)
                {
                    foreach (ICell cell in row.Cells)
                    {
                        if (cell.CellType.Equals(CellType.String))
                        {
                            FillCellInfos(infos, cell, startStr, endStr);
                        }
                    }
                }
            }
            return infos;
        }

        public static List<CellInfo> GetCellInfos(ISheet sheet, string startStr, string endStr)
        {
            List<CellInfo> infos = new List<CellInfo>();
            Dictionary<string, List<CellInfo>> locationInfos = GetCellInfosGroupbyLocation(sheet, startStr, endStr);
            foreach(KeyValuePair<string, List<CellInfo>> keyValuePair in locationInfos)
            {
                // Flattens the location groups into one list whose order follows the dictionary's
                // enumeration.
                infos.AddRange(keyValuePair.Value);
            }
            return infos;
        }

        private static void FillCellInfos(Dictionary<string, List<CellInfo>> infos, ICell cell, string startStr, string endStr)
        {
            if (cell == null)
            {
                return;
            }
            List<string> keys = GetKeys(cell.StringCellValue, startStr, endStr);
            foreach(string key in keys)
            {
                // The data format comes from the cell's style, or is 0 when the cell has no style.
                CellInfo info = new CellInfo(key, string.Format("{0}{1}{2}", startStr, key, endStr), cell.RowIndex, cell.ColumnIndex, cell.CellStyle!=null? cell.CellStyle.DataFormat : 0);
                // A second key in the same cell sets the replace flag on every record at that
                // location, including the first one, which was added unflagged.
                if (infos.ContainsKey(info.Location))
                {
                    infos[info.Location].Add(info);
                    SetReplaceFlag(infos[info.Location]);
                }
                else
                {
                    infos[info.Location] = new List<CellInfo> { info };
                }
                // The flag is also set when the cell holds text besides this placeholder. For
                // "${A}${B}", removing "${A}" leaves "${B}", so the flag is set; a cell holding
                // only "${A}" leaves nothing, and its flag stays false.
                if (cell.StringCellValue.Replace(info.FullKey, "").Length > 0)
                {
                    info.FormatByReplaceKey = true;
                }
            }

        }
        
        /// <summary>
        /// Parses text that has no cell behind it, such as a sheet name. Records get location -1,-1
        /// and format 0, and null text gives an empty list.
        /// </summary>
        public static List<CellInfo> FillCellInfos( string dynamicSheetName, string startStr, string endStr)
        {
            List<CellInfo> infos = new List<CellInfo>();
            if (dynamicSheetName == null)
            {
                return infos;
            }
            
            List<string> keys = GetKeys(dynamicSheetName, startStr, endStr);
            foreach (var key in keys)
            {
                CellInfo info = new CellInfo(key, string.Format("{0}{1}{2}", startStr, key, endStr), -1, -1, 0);
                infos.Add(info);
            }
            return infos;
        }
        
        
        /// <summary>
        /// 根据起始字符串和结束字符串，获取字符串的关键字。如：$TEST.VALUE$ ，
        /// startStr 为 $, endStr 为 $。获取到关键字为TEST.VALUE
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static List<string> GetKeys(string str, string startStr, string endStr)
        {
            List<string> keys = new List<string>();
            if (!string.IsNullOrWhiteSpace(str))
            {
                List<int> starts = new List<int>();
                // Each end is the first one after its start, and the next start is looked for
                // after that end. For "${A.B}" with "${" and "}", start 0 and end 5 pair up and
                // give Substring(2, 3) = "A.B".
                List<int> ends = new List<int>();
                for (int i = str.IndexOf(startStr); i >= 0;)
                {
                    // An unmatched start gives end -1. The pair is still recorded, but the loop
                    // stops and the pair is skipped below, so "${A} ${B" yields only "A".
                    int end = str.IndexOf(endStr, i + startStr.Length);
                    starts.Add(i);
                    ends.Add(end);
                    i = end < 0 ? -1 : str.IndexOf(startStr, end + endStr.Length);
                }

                for (int i = 0; i < starts.Count && i < ends.Count; i++)
                {
                    int start = starts[i];
                    int end = ends[i];
                    if (start >= 0 && start < end)
                    {
                        // Keys are returned untrimmed and in order of appearance. A start inside
                        // an open placeholder becomes part of its key, so "${A${B}" gives "A${B".
                        keys.Add(str.Substring(start + startStr.Length, end - start - startStr.Length));
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Sets the flag on every record in the list, leaving records that are already true
        /// unchanged.
        /// </summary>
        private static void SetReplaceFlag(List<CellInfo> list)
        {
            foreach(CellInfo info in list)
            {
                if (!info.FormatByReplaceKey)
                {
                    info.FormatByReplaceKey = true;
                }
            }
        }

    }
}
