/*
 * Abstract base for formatters that rewrite text. It stores a data source and a loader that maps
 * the data source and an original string to replacement text, and leaves Format to subclasses such
 * as HeaderFooterFormatter.
 */
using NPOI.SS.UserModel;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    /// 原始文本格式化器（包含：单元格赋值（文本、数字的值类型）、页头页脚替换）
    /// 对于包含值类型的单元格，使用：CellFormatter
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class SimpleTextFormatter<T> : IFormatter
    {
        protected Func<T, string, string> _loadTextBoxValueFunc;
        protected T _dataSource;

        public abstract void Format(SheetAdapter adapter);

        public SimpleTextFormatter(T dataSource, Func<T, string, string> loadTextBoxValueFunc)
        {
            _dataSource = dataSource;
            _loadTextBoxValueFunc = loadTextBoxValueFunc;
        }
    }
}
