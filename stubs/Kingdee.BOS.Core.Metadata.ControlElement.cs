// Stand-in for the host platform's layout appearances (Kingdee.BOS.Core.Metadata.ControlElement):
// plain data the host fills. Not the host's code.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata.StatusElement;

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    [Serializable]
    public class Appearance
    {
        public string Key { get; set; }
        public LocaleValue Caption { get; set; }
    }

    [Serializable]
    public class ControlAppearance : Appearance
    {
        public ControlAppearance(string key)
        {
            Key = key;
        }

        public string EntityKey { get; set; }
        public int Tabindex { get; set; }
        public string Container { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        /// <summary>Bit mask of FieldVisible flags.</summary>
        public int Visible { get; set; }
        /// <summary>The visible-extension flags that are set.</summary>
        public HashSet<BOSEnums.Enu_VisibleExtIndex> VisibleExt { get; } = new HashSet<BOSEnums.Enu_VisibleExtIndex>();

        public bool GetVisibleExtValue(BOSEnums.Enu_VisibleExtIndex index) => VisibleExt.Contains(index);
    }

    [Serializable]
    public class FieldAppearance : ControlAppearance
    {
        public FieldAppearance(string key) : base(key)
        {
        }

        public string DisplayFormatString { get; set; }
    }

    [Serializable]
    public class RelatedFlexGroupFieldAppearance : FieldAppearance
    {
        public RelatedFlexGroupFieldAppearance(string key, LayoutInfo relateFlexLayoutInfo) : base(key)
        {
            RelateFlexLayoutInfo = relateFlexLayoutInfo;
        }

        public LayoutInfo RelateFlexLayoutInfo { get; private set; }
    }

    [Serializable]
    public class WaterMarkAppearance : ControlAppearance
    {
        public WaterMarkAppearance(string key, string controlKey) : base(key)
        {
            ControlKey = controlKey;
        }

        /// <summary>The field whose value picks the watermark.</summary>
        public string ControlKey { get; private set; }
        public List<StatusWaterMark> WaterMarks { get; } = new List<StatusWaterMark>();
    }
}
