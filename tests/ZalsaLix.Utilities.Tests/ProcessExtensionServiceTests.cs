/*
 * Checks against a real child process that the process service finds processes by name, stops
 * them, and accepts a second stop once none are left.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZalsaLix.Utilities.Common.BLL.Services;

namespace ZalsaLix.Utilities.Tests
{
    public class ProcessExtensionServiceTests
    {
        [Fact]
        public void ExistsAndEnd_ActOnProcessesOfTheGivenName()
        {
            using (var folder = new TempFolder())
            {
                // A copy of sleep under a name no other program uses, since End stops every process
                // of that name.
                var name = "zlx" + Guid.NewGuid().ToString("N").Substring(0, 10);
                var program = folder.File(name);
                // Copies /bin/sleep and runs chmod on it, so this test needs both to be present.
                File.Copy("/bin/sleep", program);
                Process.Start("chmod", "+x " + program).WaitForExit();
                var sleeper = Process.Start(program, "60");

                var service = new ProcessExtensionService(folder.Log);
                try
                {
                    Assert.True(service.Exists(name));

                    service.End(name);

                    // HasExited is read right after End, so End must wait until the process has
                    // exited.
                    Assert.True(sleeper.HasExited);
                    Assert.False(service.Exists(name));
                    // With no process of that name left, End is expected to return without
                    // throwing.
                    service.End(name);
                }
                finally
                {
                    // The sleeper is killed here only if an assertion failed before End stopped
                    // it, so no 60-second process is left running.
                    if (!sleeper.HasExited)
                    {
                        sleeper.Kill();
                    }
                }
            }
        }
    }
}
