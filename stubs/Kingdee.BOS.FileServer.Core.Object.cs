// Stand-in for the host platform's file info (Kingdee.BOS.FileServer.Core.Object). Not the host's code.
namespace Kingdee.BOS.FileServer.Core.Object
{
    public class TFileInfo
    {
        public string FileId { get; set; }
        public Context CTX { get; set; }
    }
}
