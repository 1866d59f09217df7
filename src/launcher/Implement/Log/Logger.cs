using System;
using System.IO;

namespace Launcher.Implement.Log
{
    /// <summary>
    /// Appends lines with time and level to launcher.log in the launcher's folder.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Log(string message)
        {
            Write("INFO", message);
        }

        /// <summary>
        /// Always returns false, so a failing step can log and fail in one statement.
        /// </summary>
        public static bool LogError(string message)
        {
            Write("ERROR", message);
            return false;
        }

        public static void LogException(Exception e)
        {
            Write("EXCEPTION", e.ToString());
        }

        public static void LogException(Exception e, string where, int line)
        {
            Write("EXCEPTION", where + ":" + line + " " + e);
        }

        private static void Write(string level, string message)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Util.CurrentDirectory.FullName, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(level + " " + message + " (log file: " + e.Message + ")");
                }
            }
        }
    }
}
