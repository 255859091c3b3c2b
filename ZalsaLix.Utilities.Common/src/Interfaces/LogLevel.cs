/*
 * Level names written in brackets beside each line; the member name is printed as is, so Warn and
 * Warning, or Error and ERROR, appear as different text.
 */
namespace ZalsaLix.Utilities.Common.Interfaces
{
    /// <summary>
    /// Level written beside each log line.
    /// </summary>
    public enum LogLevel
    {
        All,
        Trace,
        Debug,
        Verbose,
        Diagnostics,
        Info,
        Normal,
        Status,
        Operation,
        Overview,
        Header,
        Success,
        Backup,
        Low,
        Warn,
        Warning,
        Error,
        ERROR,
        High,
        Critical
    }
}
