// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid): grids and their rows. Not the host's code; it only lets the library run here.
using System.Collections.Generic;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element;

namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid
{
    public abstract class AbstractGrid : AbstractReportObject
    {
        public List<AbstractRow> Rows { get; } = new List<AbstractRow>();
    }

    public abstract class AbstractRow
    {
        /// <summary>Cells: values (ICellValueSupported) or containers of print objects.</summary>
        public List<object> Cells { get; } = new List<object>();
        public List<object> getCells() => Cells;
    }

    public abstract class AbstractDetailRow : AbstractRow
    {
    }

    public abstract class AbstractNormalRow : AbstractRow
    {
    }
}
