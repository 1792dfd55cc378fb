/*
 * Groups formatters and runs them in list order on the same adapter, so each one sees the row
 * offsets left by the ones before it. A null list does nothing.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.ExcelPrint.Core.Formatters
{
    public class PartFormatter : IFormatter
    {
        private List<IFormatter> _formatters;

        public PartFormatter(List<IFormatter> formatters)
        {
            _formatters = formatters;
        }

        public void Format(SheetAdapter adapter)
        {
            if (this._formatters != null)
            {
                foreach (var f in this._formatters)
                {
                    f.Format(adapter);
                }
            }
        }
    }
}
