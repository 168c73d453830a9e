/*
 * Log formats each message with the host clock and appends it to LogFileName. Callers such as the
 * Setup pages hold it as ILog, and LogFactory builds one on the real HostingSystem and
 * FileOperation.
 */
using System;
using System.IO;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;

namespace JComm.Shared.Services.Log
{
    public interface ILog
    {
        string LogFileName { get; }
        void Write(string message);
        void Write(string message, Exception ex);
    }

    /// <summary>
    /// Appends time-stamped lines to one file, creating its folder on first use. A failed write
    /// goes to the console so that logging never stops the job.
    /// </summary>
    public class Log : ILog
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;

        public Log(IHostingSystem hostingSystem, IFileOperation fileOperation, string logFileName)
        {
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
            LogFileName = logFileName;
        }

        public string LogFileName { get; }

        public void Write(string message)
        {
            // The time stamp uses a 24-hour clock and comes from IHostingSystem rather than
            // DateTime.Now, so it follows whatever clock the host gives.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", _hostingSystem.GetDateTimeNow(), message);
            try
            {
                _hostingSystem.CreateDirectory(_hostingSystem.GetDirectoryName(LogFileName));
                File.AppendAllText(LogFileName, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // The formatted line still reaches the console, with the reason the append failed
                // added in brackets.
                Console.Error.WriteLine(line + " (log: " + ex.Message + ")");
            }
        }

        public void Write(string message, Exception ex)
        {
            // Concatenating the exception calls its ToString, so the line carries the exception
            // type, message and stack trace, not only the message.
            Write(message + ": " + ex);
        }
    }

    public class LogFactory
    {
        public static ILog Create(string logFileName)
        {
            return new Log(new HostingSystem(), new FileOperation(), logFileName);
        }
    }
}
