// Stand-in for the host platform's attachment keys (Kingdee.BOS.Core.Attachment). Not the host's code.
namespace Kingdee.BOS.Core.Attachment
{
    public class AttachmentKey
    {
        public AttachFilterMode FilterMode { get; set; }
        public string BillInterID { get; set; }
        public string BillType { get; set; }
        public string EntryInterID { get; set; }
        public string EntryKey { get; set; }
    }

    public enum AttachFilterMode
    {
        BILL,
        ENTRY
    }
}
