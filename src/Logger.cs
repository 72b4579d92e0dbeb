using System;
using System.IO;

namespace PaxtonBridge
{
    // Appends time-stamped lines to PaxtonBridge.log beside the program; called from any thread.
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PaxtonBridge.log");
        private static readonly object logLock = new object();

        public static void log(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
