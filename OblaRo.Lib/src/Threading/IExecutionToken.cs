using System;
using System.Threading;

namespace OblaRo.Threading {
	/// <summary>
	/// Defines a system to control the execution of asynchronous operations, tracking
	/// cancellation, overlap, progress/phase status, multi-threaded operations, and
	/// case closed activity.
	/// </summary>
	public interface IExecutionToken : IDisposable {
		/// <summary>
		/// Call this inside the work to stop at a cancellation point. The token is IDisposable, so
		/// dispose it when the operation ends.
		/// </summary>
		void ThrowIfCancellationRequested();
		/// <summary>
		/// Attempts to cancel the operation.
		/// </summary>
		/// <param name="dispose">
		/// An optional value indicating whether to dispose the token itself if the cancellation is successful.
		/// </param>
		bool TryCancel(bool dispose = false);
		/// <summary>
		/// OnWorkBegin and OnWorkEnd form a pair, with one call at each end of an IWork unit.
		/// </summary>
		void OnWorkBegin(IWork task);
		void OnWorkEnd(IWork task);

		/// <summary>
		/// TryCancel(dispose: true) disposes the token only when cancellation succeeds.
		/// </summary>
		bool IsCancellationRequested { get; }
		bool IsDisposed { get; }
		string OperationName { get; }
		bool IsActiveCaseRequired { get; }
		IDispatcher Dispatcher { get; }
		CancellationToken CancellationToken { get; }
		long TokenId { get; }
		bool IsActive { get; }
		bool IsInUse { get; }
	}
}
