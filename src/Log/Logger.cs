using System;
using System.IO;

namespace Lib.Log
{
    /// <summary>
    /// Writes log entries to files in the program's folder
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Keeps entries written from several threads whole
        /// </summary>
        private static readonly object m_Lock = new object();

        /// <summary>
        /// Appends an error entry to the log file
        /// </summary>
        /// <param name="_LogType">Name of the log file</param>
        /// <param name="_Message">Message</param>
        /// <param name="_Exception">Exception whose full text is written</param>
        public static void Error(string _LogType, string _Message, Exception _Exception)
        {
            string Entry = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} ERROR {1} {2}{3}",
                DateTime.Now, _Message, _Exception, Environment.NewLine);

            lock (m_Lock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _LogType), Entry);
            }
        }
    }
}
