// Stand-in for the maker's LORROLIO.Libraries: the log. The remote log server is not rebuilt; its
// address and credentials are only held.
using DalviLio;
using System;
using System.IO;

namespace LORROLIO.Libraries
{
    public static class Log
    {
        private static readonly object fileLock = new object();
        public static bool LogToFile { get; set; }
        public static string Username { get; set; }
        public static string Password { get; set; }
        public static string LogServer { get; set; }

        public static void WriteLine(LogLevel level, string message, Exception error)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + (error == null ? "" : " " + error);
            Console.WriteLine(line);
            if (LogToFile)
            {
                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log.txt"), line + Environment.NewLine);
                }
            }
        }
    }
}
