/*
 * Holds the current operation's name and progress as bindable properties. Its constructor
 * subscribes to NotifyCancellationRequested, which cancels whatever CancellationSource is set when
 * the event is published.
 */
using System.Threading;
using Prism.Events;
using Prism.Mvvm;
using ZalsaLix.Utilities.Common.Events;
using ZalsaLix.Utilities.Common.Interfaces;

namespace ZalsaLix.Utilities.Common.Services
{
    /// <summary>
    /// Progress of the running operation. Holds the cancellation source that UtilityBase checks,
    /// and cancels it when NotifyCancellationRequested is published.
    /// </summary>
    public class ProgressService : BindableBase, IProgressService
    {
        private string _operation;
        private int _value;
        private int _max;
        private bool _isIndeterminate;

        public ProgressService(IEventAggregator events)
        {
            // The source is read at publish time, so a source swapped in later is the one
            // cancelled, and a null source is skipped.
            events.GetEvent<NotifyCancellationRequested>().Subscribe(() => CancellationSource?.Cancel());
        }

        public string Operation
        {
            get => _operation;
            // SetProperty raises PropertyChanged only when the value differs.
            set => SetProperty(ref _operation, value);
        }

        public int Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public int Max
        {
            get => _max;
            set => SetProperty(ref _max, value);
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set => SetProperty(ref _isIndeterminate, value);
        }

        /// <summary>
        /// Replacing the source raises no notification; a cancelled source stays cancelled until a
        /// new one is assigned.
        /// </summary>
        public CancellationTokenSource CancellationSource { get; set; } = new CancellationTokenSource();
    }
}
