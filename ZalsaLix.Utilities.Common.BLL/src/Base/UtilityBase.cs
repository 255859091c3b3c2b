/*
 * Base for utility classes that hold an IProgressService. Its helpers throw
 * OperationCanceledException once cancellation is requested, either on a given token or on the
 * service's own source.
 */
using ZalsaLix.Utilities.Common.Base;
using ZalsaLix.Utilities.Common.Interfaces;
using System;
using System.Threading;


namespace ZalsaLix.Utilities.Common.BLL.Base
{
	public abstract class UtilityBase : ValidatableBindableBase
	{
		protected readonly IProgressService _progress;

		public UtilityBase(IProgressService progress)
		{
			_progress = progress;
		}

		/// <summary>
		/// Throw an OperationCanceledException if the current Task has been requested be cancelled.
		/// </summary>
		/// <param name="cancellationToken"></param>
		protected void ThrowIfCancellationRequested(CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				throw new OperationCanceledException();
			}
		}

		/// <summary>
		/// Does nothing when the service has no CancellationSource, so callers without one are
		/// never cancelled by this check.
		/// </summary>
		protected void ThrowIfCancellationRequested()
		{
			if (_progress.CancellationSource != null)
			{
				ThrowIfCancellationRequested(_progress.CancellationSource.Token);
			}
		}
	}
}
