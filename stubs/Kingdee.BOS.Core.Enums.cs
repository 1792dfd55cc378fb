// Stand-in for the host platform's enums (Kingdee.BOS.Core.Enums). Not the host's code.
namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        public enum Enu_VisibleExtIndex
        {
            kdgEnable
        }
    }
}
