// Stand-in for the host platform's workflow models (Kingdee.BOS.Workflow.Models.Template). Not the host's code.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Workflow.Models.Template
{
    [Serializable]
    public class NotePrintProcess
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public string Status { get; set; }
        public List<NotePrintActivity> Activities { get; set; } = new List<NotePrintActivity>();
    }

    [Serializable]
    public class NotePrintActivity
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
