// Stand-in for the host platform's constants (Kingdee.BOS.Core). Not the host's code.
namespace Kingdee.BOS.Core
{
    public static class KeyConst
    {
        /// <summary>The folder, under the host's physical path, for temporary files.</summary>
        public const string TEMPFILEPATH = "TempFile";
    }
}
