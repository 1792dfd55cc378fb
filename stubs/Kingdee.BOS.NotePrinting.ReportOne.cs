// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne): the page of a note template. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne
{
    public interface IR1Page
    {
    }
}
