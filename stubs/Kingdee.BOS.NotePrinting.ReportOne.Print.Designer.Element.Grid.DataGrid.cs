// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.DataGrid): data grids. Not the host's code; it only lets the library run here.
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid;
using Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Group;

namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Element.Grid.DataGrid
{
    public abstract class AbstractDataGrid : AbstractGrid
    {
        public int getRowsCount() => Rows.Count;
        public AbstractRow getRow(int index) => Rows[index];
    }

    public class DataGrid : AbstractDataGrid
    {
    }

    public class DataGridDetailRow : AbstractDetailRow
    {
    }

    public class DataGridNormalRow : AbstractNormalRow
    {
    }

    public class DataGridGroupRow : AbstractRow
    {
        public DataGridGroupRow(DataGridGroup group)
        {
            Group = group;
        }

        public DataGridGroup Group { get; private set; }
        public DataGridGroup getGroup() => Group;
    }
}
