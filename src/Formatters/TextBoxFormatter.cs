/*
 * Replaces placeholder text inside every text box of a sheet. For each placeholder it asks the
 * supplied loader for a value from the data source and writes the result back into the same text
 * box.
 */
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    public class TextBoxFormatter<T> : SimpleTextFormatter<T>
    {
        public TextBoxFormatter(T dataSource, Func<T, string, string> loadTextBoxValueFunc)
            :base(dataSource, loadTextBoxValueFunc)
        {
        }

        public override void Format(SheetAdapter adapter)
        {
            // If there is no data source or no loader, the text boxes keep their placeholders
            // unchanged.
            if (_dataSource == null || _loadTextBoxValueFunc == null)
            {
                return;
            }

            var textBoxInfos = adapter.Sheet.GetAllTextBoxInofs();

            foreach (var textBoxInfo in textBoxInfos)
            {
                var placeHolders = textBoxInfo.GetTexts();

                foreach (var placeHolder in placeHolders)
                {
                    var text = _loadTextBoxValueFunc(_dataSource, placeHolder.Item3);
                    textBoxInfo.SetTexts(placeHolder.Item1, placeHolder.Item2, text);
                }
            }
        }
    }
}
