// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.GUI.Core): the toolbox of object readers. Not the host's code; it only lets the library run here.
using Kingdee.BOS.NotePrinting.ReportOne.Common.Model.IO;

namespace Kingdee.BOS.NotePrinting.ReportOne.Common.GUI.Core
{
    public static class ToolboxLoader
    {
        public static XmlTransChain createXmlTransChain(object nodes) => new XmlTransChain(nodes);
    }
}
