// Stand-in for the host platform's status watermarks (Kingdee.BOS.Core.Metadata.StatusElement). Not the host's code.
using System;

namespace Kingdee.BOS.Core.Metadata.StatusElement
{
    [Serializable]
    public class StatusWaterMark
    {
        public string StatusValue { get; set; }
        public string ImageKey { get; set; }
    }
}
