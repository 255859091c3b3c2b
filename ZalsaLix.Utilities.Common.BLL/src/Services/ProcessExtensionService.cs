/*
 * Checks whether processes with a given name are running and ends them, logging each step through
 * the injected logging service. Exists looks the processes up by name, disposes each handle, and
 * reports whether any were found. End first asks each match to close its main window and waits,
 * then kills it if it is still running. A failure on any one process is rethrown as
 * OperationFailedException, which stops the loop before later processes are handled.
 */
using System;
using System.Diagnostics;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    public class ProcessExtensionService : IProcessExtensionService
    {
        private readonly ILoggingService _log;

        public ProcessExtensionService(ILoggingService logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Check to see if a given process already exists.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public bool Exists(string processName)
        {
            _log.WriteMethod();
            var ps = Process.GetProcessesByName(processName);
            foreach (var p in ps)
            {
                // Handles are disposed before the check, but only the array length is read
                // afterwards.
                p.Dispose();
            }
            if (ps.Length != 0)
            {
                _log.Write(processName + " is currently open", LogLevel.Debug);
                return true;
            }
            _log.Write(processName + " was not found.", LogLevel.Debug);
            return false;
        }

        /// <summary>
        /// End all processes with a given name.
        /// </summary>
        /// <param name="processName"></param>
        public void End(string processName)
        {
            _log.WriteMethod();
            var ps = Process.GetProcessesByName(processName);
            if (ps.Length != 0)
            {
                _log.Write(processName + " is currently open. Attempting to close process.", LogLevel.Debug);
                foreach (var p in ps)
                {
                    try
                    {
                        // A process without a main window ignores this request, so it falls
                        // through to the kill path once the timeout passes.
                        p.CloseMainWindow();
                        var sw = Stopwatch.StartNew();

                        // Polls every 100 ms and gives up once more than 5000 ms have passed, so a
                        // single process can take about 5.1 s here.
                        while (!p.HasExited)
                        {
                            //Check for more than 5 seconds
                            if (sw.ElapsedMilliseconds > 5000)
                            {
                                break;
                            }

                            System.Threading.Thread.Sleep(100);
                        }
                        sw.Stop();

                        if (!p.HasExited)
                        {
                            _log.Write("Process could not be closed. Attempting to kill process.", LogLevel.Warn);
                            p.Kill();
                            // Waits a fixed second after Kill and checks HasExited only once.
                            System.Threading.Thread.Sleep(1000);
                            if (!p.HasExited)
                            {
                                throw new OperationFailedException(processName + " could not be killed.");
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // This also catches the throw from the failed kill above and wraps it in
                        // this message, keeping it as the inner exception.
                        throw new OperationFailedException(processName + " could not be ended. This is usually " +
                                                           "due to an elevation mismatch between " + Globals.AppTitle 
                                                           + " and the process, or an antivirus restriction. " +
                                                           "Please close the application manually.", e);
                    }
                    finally
                    {
                        // Runs even when the exception is rethrown, so the handle is still
                        // released.
                        p.Dispose();
                    }
                }
            }
            else
            {
                _log.Write(processName + " was not found. No action necessary.", LogLevel.Debug);
            }
        }
    }
}
