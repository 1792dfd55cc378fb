// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.CellValue): a grid cell that holds a value. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.CellValue
{
    public interface ICellValueSupported
    {
        object getValue();
    }
}
