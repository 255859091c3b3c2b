using Prism.Events;

namespace ZalsaLix.Utilities.Common.Events
{
    /// <summary>
    /// Event fired when the cancellation is submitted to cancel a process.
    /// </summary>
    public class NotifyCancellationRequested : PubSubEvent
    {
    }
}
