/*
 * Appends each given message as one line, prefixed with the local time to the second, to
 * log_unusual.txt in the application's base folder.
 */
using System;
using System.IO;

namespace ManagerCenter.IO
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class LogWrite
    {
        /// <summary>
        /// 异常日志文件
        /// </summary>
        public static string log_path = Path.Combine(AppContext.BaseDirectory, "log_unusual.txt");
        static readonly object log_lock = new object();

        /// <summary>
        /// 添加异常日志
        /// </summary>
        /// <param name="info"></param>
        public static void Add_log_unusual(string info)
        {
            // The shared lock lets only one thread of this process append at a time, so lines
            // written from different threads don't interleave.
            lock (log_lock)
            {
                File.AppendAllText(log_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + info + Environment.NewLine);
            }
        }
    }
}
