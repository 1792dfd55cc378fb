// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Model.IO): reading a note template's XML. Not the host's code; it only lets the library run here.
using System.Xml;
using Kingdee.BOS.NotePrinting.ReportOne.Print.Designer.Model.IO;

namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Model.IO
{
    public interface IR1XmlReader
    {
        void SetXmlTransChain(XmlTransChain chain);
        ReportModel FromXml(XmlElement element, NoteDataXmlTrans trans);
    }

    /// <summary>The element names the reader knows.</summary>
    public class XmlTransChain
    {
        public XmlTransChain(object nodes)
        {
            Nodes = nodes;
        }

        public object Nodes { get; private set; }
    }
}
