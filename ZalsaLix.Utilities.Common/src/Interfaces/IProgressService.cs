using System.Threading;

namespace ZalsaLix.Utilities.Common.Interfaces
{
    /// <summary>
    /// Progress of the running operation, and the source that cancels it.
    /// </summary>
    public interface IProgressService
    {
        string Operation { get; set; }

        int Value { get; set; }

        int Max { get; set; }

        bool IsIndeterminate { get; set; }

        CancellationTokenSource CancellationSource { get; set; }
    }
}
