// Stand-in for the host platform's resources (Kingdee.BOS.Resource): the text given is the text shown. Not the host's code.
namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        public static string LoadKDString(string text, string resourceId, SubSystemType subSystem = default(SubSystemType))
        {
            return text;
        }
    }
}
