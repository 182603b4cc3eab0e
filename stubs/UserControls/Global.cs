// Stand-in for the desktop program's control library: the program's log file.
using System;
using System.IO;

namespace ObdeNix.ALPR.UserControls.Base
{
    public static class Global
    {
        private static readonly object Gate = new object();

        public static string LogFile { get; } = Path.Combine(AppContext.BaseDirectory, "alpr.log");

        public static void WriteLog(Exception ex)
        {
            WriteLog(ex.ToString());
        }

        public static void WriteLog(string message)
        {
            lock (Gate)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
        }
    }
}
