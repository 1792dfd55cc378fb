// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Print.Config): the reader configuration. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Print.Config
{
    public static class R1PrintConfigReader
    {
        /// <summary>The element names of the plain note-template XML this reader reads.</summary>
        public static object getNodes() => new[] { "Page", "Text", "Picture", "Barcode", "LayoutGrid", "DataGrid", "Row", "Cell", "Signature", "Layer" };
    }
}
