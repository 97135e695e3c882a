// Replaces the maker's Sofa.Core library: the application log file (AppPaths.RoamingData\Logs\sofa.log).
using System;
using System.IO;
using System.Text;
using Sofa.Core.Util;

namespace Sofa.Core.Logging
{
    /// <summary>Appends time-stamped lines to the log file; never throws.</summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        private static string FilePath => Path.Combine(AppPaths.RoamingData, "Logs", "sofa.log");

        public static void Info(string message) { Write("INFO ", message, null); }
        public static void Warn(string message) { Write("WARN ", message, null); }
        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
                    + (ex != null ? Environment.NewLine + ex : "") + Environment.NewLine;
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
