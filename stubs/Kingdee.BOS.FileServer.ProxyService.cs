// Stand-in for the host platform's file server (Kingdee.BOS.FileServer.ProxyService): files come from
// the Context's HostStore. Not the host's code.
using System.IO;
using Kingdee.BOS.FileServer.Core.Object;

namespace Kingdee.BOS.FileServer.ProxyService
{
    public class UpDownloadService
    {
        public byte[] GetFileData(TFileInfo fileInfo)
        {
            if (fileInfo.CTX.Store.Files.TryGetValue(fileInfo.FileId ?? "", out var data)) return data;
            throw new FileNotFoundException("No file " + fileInfo.FileId);
        }
    }
}
