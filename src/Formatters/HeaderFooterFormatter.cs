/*
 * Rewrites the text of a sheet's headers and footers by passing each section's current text,
 * together with the data source, through the loader. Once the null check passes, the default
 * header and footer are always processed. On XSSF sheets the even-page and first-page pairs are
 * also processed, depending on the IsDifferentOddEven extension. Nothing changes when the data
 * source or the loader is null.
 */
using Kingdee.BOS.ExcelPrint.Core.NPOIExtend;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    /// <summary>
    /// 页头页脚格式化
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class HeaderFooterFormatter<T> : SimpleTextFormatter<T>
    {
        public HeaderFooterFormatter(T dataSource, Func<T, string, string> loadTextBoxValueFunc)
            : base(dataSource, loadTextBoxValueFunc)
        {

        }

        /// <summary>
        /// 格式化excel文档的页头页脚
        /// </summary>
        /// <param name="adapter"></param>
        public override void Format(SheetAdapter adapter)
        {
            var sheet = adapter.Sheet;

            if (this._dataSource == null || this._loadTextBoxValueFunc == null)
            {
                return;
            }

            FormatHF(sheet.Header);
            FormatHF(sheet.Footer);

            if (sheet is XSSFSheet)
            {
                var xs = ((XSSFSheet)sheet);
                bool differentOddEven = false;
                // The return value decides the even-page pair and the out value decides the
                // first-page pair; the two are checked independently.
                if (xs.IsDifferentOddEven(out differentOddEven))
                {
                    FormatHF(xs.EvenHeader);
                    FormatHF(xs.EvenFooter);
                }

                if (differentOddEven)
                {
                    FormatHF(xs.FirstHeader);
                    FormatHF(xs.FirstFooter);
                }
            }
        }

        /// <summary>
        /// Left, centre and right are each rebuilt from their own current text: the loader receives
        /// the template text and returns its replacement.
        /// </summary>
        private void FormatHF(IHeaderFooter hf)
        {
            hf.SetHFValue(
                _loadTextBoxValueFunc(this._dataSource, hf.Left),
                _loadTextBoxValueFunc(this._dataSource, hf.Center),
                _loadTextBoxValueFunc(this._dataSource, hf.Right)
            );
        }
    }
}
