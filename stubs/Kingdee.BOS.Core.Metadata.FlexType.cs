// Stand-in for the host platform's flex types (Kingdee.BOS.Core.Metadata.FlexType). Not the host's code.
using System;

namespace Kingdee.BOS.Core.Metadata.FlexType
{
    [Serializable]
    public class BDFlexType
    {
        public EnumDisplayNameSpecies DisplayNameSpecies { get; set; }
        public string Separator { get; set; } = ";";
    }

    public enum EnumDisplayNameSpecies
    {
        Number,
        Name,
        NumberAndName,
        Full
    }
}
