// Stand-in for the OEM's TsDotNetLib (not part of this project): a log that appends lines to one file.
using System;
using System.IO;

namespace TsDotNetLib
{
    public enum LogType
    {
        Error,
        ERROR,
        FILE,
        FileOnly
    }

    public class Log
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public Log(string path)
        {
            _path = path;
        }

        public void LogWrite(LogType type, string method, string text)
        {
            lock (_lock)
            {
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, type, method, text, Environment.NewLine));
            }
        }

        public static void LogWrite(Log log, LogType type, string method, string text)
        {
            log.LogWrite(type, method, text);
        }
    }
}
