// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Group): a data grid's grouping. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Element.Grid.Group
{
    public class DataGridGroup
    {
        public DataGridGroup(int accordingType, string according)
        {
            AccordingType = accordingType;
            According = according;
        }

        /// <summary>1 groups by a field.</summary>
        public int AccordingType { get; private set; }
        public string According { get; private set; }
        public int getAccordingType() => AccordingType;
        public string getAccording() => According;
    }
}
