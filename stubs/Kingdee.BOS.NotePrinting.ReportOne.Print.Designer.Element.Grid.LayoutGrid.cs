// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.LayoutGrid): layout grids. Not the host's code; it only lets the library run here.
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid;

namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.LayoutGrid
{
    public class LayoutGrid : AbstractGrid
    {
        public int getRowsCount() => Rows.Count;
        public AbstractRow getRow(int index) => Rows[index];
    }

    public class LayoutGridRow : AbstractNormalRow
    {
    }
}
