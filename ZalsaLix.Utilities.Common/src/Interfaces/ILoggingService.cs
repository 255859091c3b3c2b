using System;
using System.Runtime.CompilerServices;

namespace ZalsaLix.Utilities.Common.Interfaces
{
    /// <summary>
    /// Writes lines to the utility's log.
    /// </summary>
    public interface ILoggingService
    {
        void Write(string message, LogLevel level = LogLevel.Normal);

        /// <summary>
        /// Logs the name of the calling method.
        /// </summary>
        void WriteMethod([CallerMemberName] string methodName = null);

        /// <summary>
        /// Logs the command the calling method runs.
        /// </summary>
        void WriteCommand([CallerMemberName] string commandName = null);

        void WriteException(string message, Exception ex, int errorNumber = 0);

        void WriteUser(string message, string user, LogLevel level = LogLevel.Normal);

        void WriteUserException(string message, string user, Exception ex);

        void WriteDebug(string message);

        void WriteInfo(string message);

        void WriteWarning(string message);

        void WriteError(string message);
    }
}
