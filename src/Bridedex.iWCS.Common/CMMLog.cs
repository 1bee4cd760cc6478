/*
 * Console logger: every call writes one line with local time to the millisecond, the level in
 * brackets and the message.
 */
using System;

namespace Bridedex.iWCS.Common
{
    public static class CMMLog
    {
        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(string msg, Exception ex)
        {
            // The exception is appended after ';' through ToString, so its stack trace is
            // included.
            Write("ERROR", msg + ";" + ex);
        }

        private static void Write(string level, string msg)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg);
        }
    }
}
