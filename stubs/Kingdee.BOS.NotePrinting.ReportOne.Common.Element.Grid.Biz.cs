// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Biz): a statistics field of a grid. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Biz
{
    public class StatField
    {
    }
}
