/*
 * Wraps a generic TaskCompletionSource, whose result type is fixed at creation, behind one
 * non-generic type whose Task is a plain Task. The cancel and exception delegates are closures
 * over the typed source, so they work without knowing that type. Setting a result must name the
 * same type, and this is checked at run time. The public constructor and Create() both use object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
	public class TaskCompletionSource
	{
		/// <summary>
		/// Kept as object so TrySetResult can test it against the requested result type.
		/// </summary>
		private readonly object _tcs;
		private readonly Func<CancellationToken, bool> _trySetCanceled;
		private readonly Func<Exception, bool> _trySetException;

		public TaskCompletionSource()
		{
			var tcs = new TaskCompletionSource<object>();
			_tcs = tcs;
			Task = tcs.Task;
			_trySetCanceled = t => tcs.TrySetCanceled(t);
			_trySetException = (Exception e) => tcs.TrySetException(e);
		}

		private TaskCompletionSource(object tcs, Task task, Func<CancellationToken, bool> trySetCanceled, Func<Exception, bool> trySetException)
		{
			_tcs = tcs;
			Task = task;
			_trySetCanceled = trySetCanceled;
			_trySetException = trySetException;
		}

		public bool TrySetCanceled(CancellationToken token = default)
		{
			return _trySetCanceled(token);
		}

		/// <summary>
		/// Works only on instances created with object, because it passes null typed as object?.
		/// </summary>
		public void TrySetResult()
		{
			TrySetResult<object?>(null);
		}

		/// <summary>
		/// Throws InvalidOperationException when TResult differs from the creation type, for
		/// example TrySetResult&lt;int&gt; on an instance from Create&lt;string&gt;(). The typed
		/// TrySetResult's bool outcome is discarded.
		/// </summary>
		public void TrySetResult<TResult>(TResult result)
		{
			if (_tcs is not TaskCompletionSource<TResult> tcs)
				throw new InvalidOperationException();

			tcs.TrySetResult(result);
		}

		public bool TrySetException(Exception ex)
		{
			return _trySetException(ex);
		}

		public static TaskCompletionSource Create()
		{
			return Create<object?>();
		}

		public static TaskCompletionSource Create<TResult>()
		{
			var tcs = new TaskCompletionSource<TResult>();
			return new TaskCompletionSource(tcs, tcs.Task, t => tcs.TrySetCanceled(t), e => tcs.TrySetException(e));
		}

		public Task Task { get; }
	}
}
