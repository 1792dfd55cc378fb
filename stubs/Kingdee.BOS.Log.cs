// Stand-in for the host platform's loggers (Kingdee.BOS.Log): they write to standard error. Not the host's code.
using System;

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Error(string category, string message, Exception ex)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", category, message, ex);
        }
    }

    public static class LoggerWithContext
    {
        public static void Error(Context ctx, string category, string message, Exception ex)
        {
            Logger.Error(category, message, ex);
        }
    }
}
