using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.IO;

namespace Kingdee.BOS.ExcelPrint.Core.NPOIExtend
{
    public static class WorkbookExtend
    {
        /// <summary>
        /// 保存工作簿到文件
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="filePath"></param>
        public static void SaveToFile(this IWorkbook wb, string filePath)
        {
            // Create truncates an existing file, so no old bytes are left after the new content.
            using (FileStream fs = File.Create(filePath))
            {
                wb.Write(fs);
            }
        }

        /// <summary>
        /// 保存工作簿到缓冲区
        /// </summary>
        /// <param name="wb"></param>
        /// <returns></returns>
        public static byte[] SaveToBuffer(this IWorkbook wb)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                wb.Write(ms);
                return ms.ToArray();
            }
        }

        public static byte[] RepairAndSaveToBuffer(this IWorkbook wb)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                wb.Write(ms);
                // Both branches produce the same repaired bytes. Create(Stream) rewinds and copies
                // the stream itself.
                if (ms.CanRead)
                {
                    return OPCPackageExtend.Create(ms).Repaire().ToBuffer();
                }
                var buffer = ms.ToArray();
                return OPCPackageExtend.Create(buffer).Repaire().ToBuffer();
            }

        }

        /// <summary>
        /// 删除指定Sheet
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="sheetName"></param>
        public static void RemoveSheetByName(this IWorkbook wb, string sheetName)
        {
            int index = wb.GetSheetIndex(sheetName);
            if (index > -1)
            {
                wb.RemoveSheetAt(index);
            }
        }

        /// <summary>
        /// 读取工作簿，需处理异常
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static IWorkbook LoadWorkbook(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[fs.Length];
                // Assumes a single Read fills the whole buffer; if it returns fewer bytes, the
                // rest of the buffer stays zero.
                fs.Read(buffer, 0, (int)buffer.Length);
                return LoadWorkbook(buffer);
            }
        }

        /// <summary>
        /// 读取工作簿，需处理异常
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static IWorkbook LoadWorkbook(this byte[] buffer)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(buffer, 0, buffer.Length);
                ms.Position = 0;
                return WorkbookFactory.Create(ms);
            }
        }

        /// <summary>
        /// 读取并修复工作簿
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static XSSFWorkbook LoadRepairedWorkbook(byte[] buffer)
        {
            return OPCPackageExtend.Create(buffer).Repaire().ToXSSFWorkbook();
        }

        /// <summary>
        /// 从另一个Workbook读取Sheet，添加到当前Workbook
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="otherWb"></param>
        /// <param name="sourceName"></param>
        /// <param name="destName"></param>
        public static void CloneSheetFromOtherWb(this IWorkbook wb, IWorkbook otherWb, string sourceName, string destName = "")
        {
            if (string.IsNullOrWhiteSpace(destName))
            {
                destName = sourceName;
            }
            // Any sheet already named destName is removed first, so the copy replaces it instead
            // of failing on a duplicate name. If the source sheet is missing, the old sheet is
            // still removed and nothing is added. A sheet cloned onto itself is kept as it is.
            var oldSheet = otherWb.GetSheet(sourceName);
            if (oldSheet == wb.GetSheet(destName))
            {
                return;
            }
            wb.RemoveSheetByName(destName);
            if (oldSheet != null)
            {
                var sheet = wb.CreateSheet(destName);
                sheet.Copy(oldSheet);
            }
        }

        public static void MergeExcel(this IWorkbook wb, IWorkbook otherWb, string suffixu)
        {
            if (otherWb == null) return;

            var otherSheetCount = otherWb.NumberOfSheets;
            for (int i = 0; i < otherSheetCount; i++)
            {
                var oldSheet = otherWb.GetSheetAt(i);
                var sheetName = oldSheet.SheetName;

                // Every copied sheet name gets "_" plus the suffix. A name that already exists in
                // wb, or one that becomes too long, makes CreateSheet fail.
                var sheet = wb.CreateSheet($"{sheetName}_{suffixu}");
                sheet.Copy(oldSheet);
            }
        }

        /// <summary>
        /// 从当前Workbook读取Sheet
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="sourceName"></param>
        /// <param name="destName"></param>
        public static void CloneSheet(this IWorkbook wb, string sourceName, string destName)
        {
            // When sourceName equals destName, or destName is empty, the sheet stays as it is.
            wb.CloneSheetFromOtherWb(wb, sourceName, destName);
        }
    }
}
