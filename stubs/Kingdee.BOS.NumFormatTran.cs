// Stand-in for the host platform's number format request (Kingdee.BOS.NumFormatTran). Not the host's code.
namespace Kingdee.BOS.NumFormatTran
{
    public class FormatTranslate
    {
        public string Resource { get; set; }
        public string Type { get; set; }
    }
}
