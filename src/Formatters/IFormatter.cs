namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    ///  表格格式化接口
    /// </summary>
    public interface IFormatter
    {
        /// <summary>
        /// 格式化
        /// </summary>
        /// <param name="adapter"></param>
        void Format(SheetAdapter adapter);
    }
}
