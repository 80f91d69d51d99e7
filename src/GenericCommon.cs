/*
 * Appends timestamped lines to one text file per day in a Log folder beside the program, creating
 * the folder when it is missing.
 */
using System;
using System.IO;

namespace Torvoza.Common
{
    /// <summary>
    /// 程序的文本日志
    /// </summary>
    public static class GenericCommon
    {
        private static readonly object _lockLog = new object();

        /// <summary>
        /// 追加一行带时间的日志到程序目录下的 Log\yyyyMMdd.txt
        /// </summary>
        public static void WriteTextLog(string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            // The lock keeps concurrent writers in this process from appending to the same file at
            // once.
            lock (_lockLog)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
