using System;
using System.IO;
using Xunit;
using ZalsaLix.Utilities.Common.Services;

// Globals, Settings and the handler's connection maps are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaLix.Utilities.Tests
{
    /// <summary>
    /// A fresh folder under the system temp folder, removed on dispose, with a log file in it.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zlx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Log = new LoggingService(System.IO.Path.Combine(Path, "test.log"));
        }

        public string Path { get; }

        public LoggingService Log { get; }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
