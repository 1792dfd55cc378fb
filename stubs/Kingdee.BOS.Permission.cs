// Stand-in for the host platform's permission enums (Kingdee.BOS.Permission). Not the host's code.
namespace Kingdee.BOS.Permission
{
    public enum BDStrategyType
    {
        None,
        DENY
    }
}
