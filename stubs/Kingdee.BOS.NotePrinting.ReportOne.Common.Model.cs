// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Model): the page model a note template reads into. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Model
{
    public class ReportModel
    {
        public ReportModel(IR1Page page)
        {
            Page = page;
        }

        public IR1Page Page { get; private set; }
    }
}
