/*
 * Writes each log call as one line, local timestamp then level then message, appended to start.log
 * in the application's base directory; the file is opened and closed again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Start
{
    public class FileLogger: ILoggerInterface
    {
        readonly string _fileName;
        public FileLogger()
        {
            // The path is fixed at construction, so every instance writes to the same file.
            _fileName = Path.Combine(AppContext.BaseDirectory, "start.log");
        }

        public void Error(string message)
        {
            _Log("ERROR", message);
        }

        public void Info(string message)
        {
            _Log("INFO", message);
        }

        public void Warning(string message)
        {
            _Log("WARNING", message);
        }

        void _Log(string level, string message)
        {
            File.AppendAllLines(_fileName, new List<string>{$"{DateTime.Now} {level} {message}"});    
        }
    }
}
