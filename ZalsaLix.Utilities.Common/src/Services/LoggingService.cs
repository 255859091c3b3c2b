/*
 * Sends every log line through Write, which appends a local timestamp with milliseconds, the level
 * name in brackets and the message to the file at LogFilePath. The other members only build the
 * message and choose the level.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using ZalsaLix.Utilities.Common.Interfaces;

namespace ZalsaLix.Utilities.Common.Services
{
    /// <summary>
    /// Appends timestamped lines, with their level, to one log file.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Serializes writers of this instance only; another instance or process appending to the
        /// same file is not covered.
        /// </summary>
        private readonly object _writeLock = new object();

        public string LogFilePath { get; }

        public LoggingService(string logFilePath)
        {
            LogFilePath = logFilePath;
        }

        public void Write(string message, LogLevel level = LogLevel.Normal)
        {
            lock (_writeLock)
            {
                // AppendAllText opens, appends and closes the file on each call, and creates the
                // file but not its folder.
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }

        public void WriteMethod([CallerMemberName] string methodName = null)
        {
            Write("Method: " + methodName, LogLevel.Trace);
        }

        public void WriteCommand([CallerMemberName] string commandName = null)
        {
            Write("Command: " + commandName, LogLevel.Operation);
        }

        public void WriteException(string message, Exception ex, int errorNumber = 0)
        {
            // The exception text, with its stack trace, goes on the lines after the message; a
            // zero errorNumber adds no "(error n)" suffix.
            Write(message + (errorNumber != 0 ? " (error " + errorNumber + ")" : "") + Environment.NewLine + ex, LogLevel.Error);
        }

        public void WriteUser(string message, string user, LogLevel level = LogLevel.Normal)
        {
            Write(user + ": " + message, level);
        }

        public void WriteUserException(string message, string user, Exception ex)
        {
            // No error number is passed on, so these lines never carry the suffix.
            WriteException(user + ": " + message, ex);
        }

        public void WriteDebug(string message)
        {
            Write(message, LogLevel.Debug);
        }

        public void WriteInfo(string message)
        {
            Write(message, LogLevel.Info);
        }

        public void WriteWarning(string message)
        {
            Write(message, LogLevel.Warning);
        }

        public void WriteError(string message)
        {
            Write(message, LogLevel.Error);
        }
    }
}
