using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo;

/// <summary>
/// Represents an object that coordinates asynchronous operations to track active references and execute callbacks when the
/// reference count transitions between zero and one.
/// </summary>
/// <remarks><para>This class is designed for scenarios where resources should be held open as long as there is
/// at least one active reference, and released when the last reference is removed. It is thread-safe and ensures that
/// initialization and cleanup callbacks are invoked exactly once per first/last reference transition.</para>
/// <para>Override the class's virtual methods or supply callbacks in the constructor to customize how the reference
/// counter responds to initialization and cleanup events.</para></remarks>
public class ReferenceCounterAsync : ObservableObject, IReferenceCounterAsync
{
	/// <summary>
	/// Invoked by OnFirstReferenceAdded while the count is still zero; a fault or cancellation
	/// there leaves the count at zero and fails every caller waiting on the same transition.
	/// </summary>
	private readonly System.Func<IExecutionStatus, System.Threading.Tasks.Task>? _firstReferenceAddedCallback;
	/// <summary>
	/// Invoked by OnLastReferenceRemoved while the count is still one, so the resource is torn down
	/// before any caller can see a zero count.
	/// </summary>
	private readonly System.Func<System.Threading.Tasks.Task>? _lastReferenceRemovedCallback;

	/// <summary>
	/// Only written under _refLock; a value of zero means no transition has completed into the
	/// referenced state.
	/// </summary>
	private int _refCount;
	/// <summary>
	/// Calls registered under the lock that have not yet incremented the count; they keep a
	/// concurrent add from being treated as a second zero-to-one transition.
	/// </summary>
	private int _pendingAdds;
	/// <summary>
	/// Calls that have claimed a decrement but not applied it; _refCount minus this value is the
	/// number of references still free to remove.
	/// </summary>
	private int _pendingRemoves;

	/// <summary>
	/// Non-null only while a zero-to-one transition is running; later adders await its task instead
	/// of starting their own transition.
	/// </summary>
	private TaskCompletionSource? _addFirstTcs;
	/// <summary>
	/// Non-null only while a one-to-zero transition is running; an adder that starts a new
	/// first-add waits for it before setting up again.
	/// </summary>
	private TaskCompletionSource? _removeLastTcs;

	/// <summary>
	/// Guards every counter and both completion sources; callbacks are always awaited outside this
	/// lock so they can call back into the counter.
	/// </summary>
	private readonly object _refLock = new();

	/// <summary>
	/// Initializes a new instance of the <see cref="ReferenceCounterAsync"/> class with no callbacks invoked when the
	/// first reference is added or the last reference is removed.
	/// </summary>
	public ReferenceCounterAsync()
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ReferenceCounterAsync"/> class with the specified callbacks for
	/// reference addition and removal.
	/// </summary>
	/// <param name="firstReferenceAddedCallback">A delegate invoked asynchronously when the first reference is added
	/// to the counter. The delegate receives an <see cref="IExecutionStatus"/> representing the status of the
	/// operation.</param>
	/// <param name="lastReferenceRemovedCallback">A delegate invoked asynchronously when the last reference is removed
	/// from the counter. This callback is invoked before the count returns to zero.</param>
	public ReferenceCounterAsync(
		System.Func<IExecutionStatus, System.Threading.Tasks.Task> firstReferenceAddedCallback,
		System.Func<System.Threading.Tasks.Task> lastReferenceRemovedCallback)
	{
		_firstReferenceAddedCallback = firstReferenceAddedCallback;
		_lastReferenceRemovedCallback = lastReferenceRemovedCallback;
	}

	/// <summary>
	/// Attempts to hold a reference if the count is not zero.
	/// </summary>
	/// <param name="held">Callback that will remove the held reference if holding a reference is successful.</param>
	/// <returns>True if holding a reference if successful; false if the reference is zero.</returns>
	public bool TryHoldReferenceIfAny(out System.IAsyncDisposable? held)
	{
		// The out value stays null on every false return, so callers have nothing to dispose when
		// the hold fails.
		held = null;

		// Unlocked fast path; a stale read is tolerated because the check is repeated under the
		// lock.
		if (_refCount == 0)
		{
			return false;
		}

		// The increment below is only taken when no transition is running, so a hold never lands
		// on a resource that is being set up or torn down.
		using (_refLock.Lock(sourceDescriptor: nameof(TryHoldReferenceIfAny)))
		{
			// If there is no reference left under the lock, bail out without incrementing
			if (_refCount == 0)
			{
				return false;
			}

			// Avoid holding a reference while a first-add or last-remove transition is in-progress.
			if (_addFirstTcs?.Task is { IsCompleted: false })
			{
				return false;
			}
			else if (_removeLastTcs?.Task.IsCompleted == false)
			{
				return false;
			}

			// This increment skips the pending-add bookkeeping because the count is already above
			// zero and no transition can be in progress.
			_refCount++;
		}

		// Disposing the returned object calls RemoveReference, which may run the last-removal
		// callback.
		held = new Utils.DeferredActionAsync(RemoveReference);

		return true;
	}

	/// <summary>
	/// Asynchronously increments the reference count and ensures that initialization logic is executed only when the
	/// reference count transitions from zero to one.
	/// </summary>
	/// <remarks>This method is thread-safe and ensures that only one concurrent call transitions the reference
	/// count from zero to one, invoking the initialization logic exactly once per transition. If the method call is when
	/// the reference count is already one, the reference count is incremented immediately. If a call is already in
	/// progress to transition from zero to one, new calls to this method will await it finishing before
	/// incrementing.</remarks>
	/// <param name="token">A cancellation token that can be used to cancel the operation.</param>
	/// <exception cref="System.OperationCanceledException">Thrown if the operation is canceled until the initialization
	/// logic is completed.</exception>
	/// <exception cref="ReferenceRequiredException">Thrown if no reference is held or pending while one is
	/// required.</exception>
	/// <returns>A task that represents the asynchronous add operation. The task completes when the reference count has been
	/// incremented and any required initialization has finished.</returns>
	public System.Threading.Tasks.Task AddReference(System.Threading.CancellationToken token = default)
		=> AddReference(token == default ? ExecutionStatus.None : new ExecutionStatus(token));

	/// <summary>
	/// Asynchronously increments the reference count and ensures that initialization logic is executed only when the
	/// reference count transitions from zero to one.
	/// </summary>
	/// <remarks>This method is thread-safe and ensures that only one concurrent call transitions the reference
	/// count from zero to one, invoking the initialization logic exactly once per transition. If the method is called
	/// when the reference count is already one, the reference count is incremented immediately. If a call is already in
	/// progress to transition from zero to one, new calls to this method will await it finishing before
	/// incrementing.</remarks>
	/// <param name="status">An object that can be used to cancel the operation.</param>
	/// <exception cref="System.OperationCanceledException">Thrown if the operation is canceled until the initialization
	/// logic is completed.</exception>
	/// <exception cref="ReferenceRequiredException">Thrown if no reference is held or pending while one is
	/// required.</exception>
	/// <returns>A task that represents the asynchronous add operation. The task completes when the reference count has been
	/// incremented and any required initialization has finished.</returns>
	public async System.Threading.Tasks.Task AddReference(IExecutionStatus status)
	{
		// Declared here for exception reporting back to other transition-waiting callers.
		TaskCompletionSource? addFirstTcs;
		// Snapshot taken under the lock so this call waits on the transition it observed, even if
		// the field is cleared or replaced afterwards.
		System.Threading.Tasks.Task? myAddFirstTcs;
		// Snapshot of a teardown in progress; a new first-add must not start setup until it
		// finishes.
		System.Threading.Tasks.Task? removeLast;
		// Set when a teardown at count one is running and no first-add is; the call then waits it
		// out and starts over.
		bool retryAfterRemoveLast;
		// Cancellation is checked before anything is registered, so a call cancelled up front
		// leaves no pending count behind.
		using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
		{
			status.ThrowIfCancellationRequested();

			myAddFirstTcs = _addFirstTcs?.Task;
			removeLast = _removeLastTcs?.Task;

			// All three must hold to own the transition; pending adds count too, because another
			// owner may have incremented _pendingAdds before publishing a completed count.
			if ((myAddFirstTcs == null) && (_refCount == 0) && (_pendingAdds == 0))
			{
				// This method call will be the one to execute the first add logic.
				addFirstTcs = (_addFirstTcs = new());
			}
			else
			{
				// First reference was already added or is being added.
				// -> confirm transition is complete (handled below by awaiting transition completion).
				// -> skip add first logic.
				addFirstTcs = null;

				// With nothing counted or pending, the call found an unfinished remove-last
				// transition, so there is no reference to join. Example: count 0, pending adds 0,
				// but _addFirstTcs set by a failed owner gives this exception.
				if ((_refCount + _pendingAdds) <= 0)
				{
					// No reference exists or is pending: invalid operation.
					throw new ReferenceRequiredException();
				}
			}

			// A teardown still running at count one is waited out without registering, and the
			// add is then retried from the start.
			retryAfterRemoveLast = (addFirstTcs == null) && (myAddFirstTcs == null) && (removeLast != null);

			// Hold/Register pending add now before waiting.
			if (!retryAfterRemoveLast) _pendingAdds++;
		}

		if (retryAfterRemoveLast)
		{
			try { await removeLast!; } catch { }
			await AddReference(status);
			return;
		}

		// Non-owner path: join the running first-add, or, when none runs, increment the count
		// right away.
		if (addFirstTcs == null)
		{
			// A failed or cancelled first-add fails every waiter, so each must undo its own
			// pending registration.
			try
			{
				// Wait for a first-add transition in progress, if any.
				if (myAddFirstTcs != null) await myAddFirstTcs;
			}
			catch
			{
				// Without this decrement the next caller would see a pending add and never become
				// the owner, so setup could never run again.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
				{
					// Remove pending to allow a new attempt at adding first reference.
					_pendingAdds--;
				}

				// Propagate the call's own cancellation before any transition exception.
				status.ThrowIfCancellationRequested();

				// Transition en-route threw something else: rethrow that.
				throw;
			}

			// Successful wait: transition is now completed.
			using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
			{
				// Both changes happen under one lock so _refCount + _pendingAdds never drops for
				// an onlooker.
				_pendingAdds--;
				// The count rises only after setup has finished, so TryHoldReferenceIfAny never
				// succeeds before then.
				_refCount++;
			}
		}
		else
		{
			// Owner path: every exit must complete addFirstTcs, otherwise waiters block forever.
			bool counted = false;
			try
			{
				// Either await removal en-route, or cancel on cancellation requested.
				status.ThrowIfCancellationRequested();
				// Setup must not overlap a teardown still running from the previous last-remove.
				if (removeLast is not null)
				{
					// A failed teardown is reported to this caller as a cancellation, so it takes
					// the cancellation cleanup below.
					try
					{
						// This task is the one observed under the lock; it does not include a
						// newer teardown that starts later.
						await removeLast;
					}
					catch
					{
						// The teardown's own exception is dropped here; only the cancellation
						// reaches the caller and the waiters.
						throw new System.OperationCanceledException();
					}
				}

				// Checked again after the wait so a cancellation arriving during teardown skips
				// setup.
				status.ThrowIfCancellationRequested();

				// Successful: handle first reference add
				await OnFirstReferenceAdded(status);

				// The count becomes one and the transition marker is cleared in the same locked
				// step, so no caller sees a count with a finished-looking marker in between.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
				{
					_pendingAdds--;
					// From here on, adders take the non-owner path and RemoveReference can own a
					// last-remove.
					_refCount++; // Now referenced: visible to all other threads.
					counted = true;

					// The field is cleared only if it still holds this call's source, so a newer
					// transition is never erased.
					if (ReferenceEquals(_addFirstTcs, addFirstTcs))
					{
						// Signal this call completed.
						// This signal is necessary for serializing multiple concurrent transitions.
						// This allows checking whether a transition is in-progress without race
						// conditions.
						_addFirstTcs = null;
					}
				}

				// Runs after the count is visible but before waiters are released, so they resume
				// only after this hook finishes.
				await AfterFirstReferenceAdded(status);

				// Waiters take their increments only after this signal, so they count on top of
				// the owner's one.
				addFirstTcs.TrySetResult();
			}
			catch (System.OperationCanceledException)
			{
				// Clears the pending add and the marker so the next caller can become owner and
				// retry setup.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
				{
					// Re-serialize addition of first reference.
					if (!counted) _pendingAdds--;
					// The same ownership check as on success; only this call's own marker may be
					// cleared.
					if (ReferenceEquals(_addFirstTcs, addFirstTcs))
					{
						// Signal this call interrupted: transition not in progress anymore.
						// - This signal is necessary for serializing multiple concurrent transitions.
						// - This allows checking whether a transition is in-progress without race
						// conditions.
						_addFirstTcs = null;
					}
				}

				// Exit
				addFirstTcs.TrySetCanceled();
				// An increment already made is released through the usual last-remove path, so a
				// failed first-add leaves no reference of its own.
				if (counted) await RemoveReference();
				throw;
			}
			catch (System.Exception ex)
			{
				// Any other fault, including one from AfterFirstReferenceAdded after the count
				// already rose, is handled like a cancellation except that it is passed on to
				// waiters.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(AddReference)))
				{
					// Re-serialize addition of first reference.
					if (!counted) _pendingAdds--;
					// After a fault in AfterFirstReferenceAdded the marker is already null, so
					// this clear is skipped and the reference is released below.
					if (ReferenceEquals(_addFirstTcs, addFirstTcs))
					{
						// Signal this call interrupted: transition not in progress anymore.
						// - This signal is necessary for serializing multiple concurrent transitions.
						// - This allows checking whether a transition is in-progress without race
						// conditions.
						_addFirstTcs = null;
					}
				}

				// Exit
				addFirstTcs.TrySetException(ex);
				if (counted) await RemoveReference();
				// Waiters get this exception through TrySetException; the owner rethrows it with
				// its original stack.
				throw;
			}
		}
	}

	/// <summary>
	/// Asynchronously decrements the reference count and invokes cleanup logic when the reference
	/// count returns to zero.
	/// </summary>
	/// <remarks>This method is thread-safe and ensures that only one last-reference removal runs at a time.
	/// When decremented to zero, the counter will call the cleanup callback. If no reference remains,
	/// a <see cref="ReferenceRequiredException"/> is thrown.</remarks>
	/// <returns>A task that represents the asynchronous operation. The task completes when the reference count has been
	/// decremented and any required cleanup has finished.</returns>
	/// <exception cref="ReferenceRequiredException">Thrown if the operation would decrement the reference count below zero.</exception>
	public async System.Threading.Tasks.Task RemoveReference()
	{
		// Declared here for exception reporting back to other transition-waiting callers.
		TaskCompletionSource? removeLastTcs;
		// Snapshot of a setup in progress; teardown must not begin before it finishes.
		System.Threading.Tasks.Task? addFirst;
		// Snapshot taken under the lock so a non-owner waits on the teardown it observed.
		System.Threading.Tasks.Task? myRemoveLastTcs;
		// The decision to own the transition, and the pending registration, happen in one locked
		// step.
		using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
		{
			addFirst = _addFirstTcs?.Task;
			myRemoveLastTcs = _removeLastTcs?.Task;

			// Owns the one-to-zero transition only if no other decrement is claimed, so exactly
			// one caller tears down.
			if ((myRemoveLastTcs == null) && (_refCount == 1) && (_pendingRemoves == 0))
			{
				// This method call will execute the last removal logic
				removeLastTcs = (_removeLastTcs = new());
			}
			else
			{
				// Last reference is not being removed by this call.
				// -> confirm transition is complete (handled below by awaiting transition completion).
				// -> skip last removal logic.
				removeLastTcs = null;

				// Every reference is already claimed for removal. Example: count 2 with 2 pending
				// removes gives 0, so a third remove throws.
				if ((_refCount - _pendingRemoves) <= 0)
				{
					// All references are already queued for removal: invalid operation.
					throw new ReferenceRequiredException();
				}
			}

			// Inform other calls of this call's pending status.
			_pendingRemoves++;
		}

		// Non-owner path: wait for any running teardown, then decrement without teardown.
		if (removeLastTcs == null)
		{
			// A failed teardown fails this call too, and the reference it meant to release stays
			// counted.
			try
			{
				// Wait for a last-remove transition in progress, if any.
				if (myRemoveLastTcs != null) await myRemoveLastTcs;
			}
			catch
			{
				// Releases only the claim; _refCount is left unchanged because this call removed
				// nothing.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
				{
					// Remove pending status of this call.
					_pendingRemoves--;
				}

				// Transition en-route threw something: rethrow that.
				throw;
			}

			// Successfully completed
			using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
			{
				// The claim and the decrement are released together so _refCount - _pendingRemoves
				// stays constant for onlookers.
				_pendingRemoves--;

				// Holds because the check before registering kept the claims within the count.
				System.Diagnostics.Debug.Assert(_refCount > 0);

				// A non-owner never runs the teardown because it only decrements from counts above
				// one.
				_refCount--;
			}
		}
		else
		{
			// Owner path: every exit must complete removeLastTcs, otherwise later callers block on
			// it.
			try
			{
				// Wait for a transition completion.
				if (addFirst is not null)
				{
					// A setup that failed or was cancelled is turned into a cancellation of this
					// removal.
					try
					{
						// Teardown waits for an unfinished setup so the callbacks never overlap.
						await addFirst;
					}
					catch
					{
						// Through the cancellation handler the count stays at one and the
						// reference is kept.
						throw new System.OperationCanceledException();
					}
				}

				// Runs while the count is still one, so TryHoldReferenceIfAny is rejected only by
				// the marker field.
				await OnLastReferenceRemoved();

				// The marker is cleared and the count reaches zero in one locked step, so a new
				// first-add can begin right after.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
				{
					// Visible by all other threads immediately.
					if (ReferenceEquals(_removeLastTcs, removeLastTcs))
					{
						// Signal this call completed.
						// This signal is necessary for serializing multiple concurrent transitions.
						// This allows checking whether a transition is in-progress without race
						// conditions.
						_removeLastTcs = null;
					}

					// Holds because the owner was chosen only when the count was one.
					System.Diagnostics.Debug.Assert(_refCount > 0);

					// The count drops only after teardown succeeds; a failed teardown leaves the
					// reference held.
					_refCount--;
					// Released in the same lock as the decrement to keep the claimed-removal
					// arithmetic consistent.
					_pendingRemoves--;
				}

				// Completed outside the lock; waiting non-owners continue only after the count has
				// reached zero.
				removeLastTcs.TrySetResult();
			}
			catch (System.OperationCanceledException)
			{
				// Cancellation during teardown leaves the count at one and releases only the
				// claim, so removal can be retried.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
				{
					// Re-serialize removal of last reference.
					if (ReferenceEquals(_removeLastTcs, removeLastTcs))
					{
						// Signal this call interrupted: transition not in progress anymore.
						// - This signal is necessary for serializing multiple concurrent transitions.
						// - This allows checking whether a transition is in-progress without race
						// conditions.
						_removeLastTcs = null;
					}

					// Without this, _refCount - _pendingRemoves would stay too low and a later
					// remove would throw.
					_pendingRemoves--;
				}

				// Exit
				removeLastTcs.TrySetCanceled();
				// The reference is still held; the caller must retry to release it.
				throw;
			}
			catch (System.Exception ex)
			{
				// A faulted teardown is passed to waiting non-owners as well, and each of them
				// rethrows it.
				using (var __ = _refLock.Lock(sourceDescriptor: nameof(RemoveReference)))
				{
					// Re-serialize removal of last reference.
					if (ReferenceEquals(_removeLastTcs, removeLastTcs))
					{
						// Signal this call interrupted: transition not in progress anymore.
						// - This signal is necessary for serializing multiple concurrent transitions.
						// - This allows checking whether a transition is in-progress without race
						// conditions.
						_removeLastTcs = null;
					}

					// The claim is dropped but the count is kept, so the resource counts as still
					// referenced.
					_pendingRemoves--;
				}

				// Exit
				removeLastTcs.TrySetException(ex);

				// Callers disposing a held reference see this exception from DisposeAsync.
				throw;
			}
		}
	}

	/// <summary>
	/// Asynchronously performs initialization when the reference count is incremented from zero.
	/// </summary>
	/// <remarks>
	/// The default implementation invokes the first-reference callback supplied in the constructor, if any.
	/// </remarks>
	/// <returns>A task that represents the asynchronous initialization operation.</returns>
	protected virtual System.Threading.Tasks.Task OnFirstReferenceAdded(IExecutionStatus status)
		=> _firstReferenceAddedCallback?.Invoke(status) ?? System.Threading.Tasks.Task.CompletedTask;

	/// <summary>
	/// Invoked immediately after the first reference has been successfully added to increment the 
	/// global reference counter.
	/// </summary>
	protected virtual System.Threading.Tasks.Task AfterFirstReferenceAdded(IExecutionStatus status)
		=> System.Threading.Tasks.Task.CompletedTask;

	/// <summary>
	/// Asynchronously performs cleanup operations when the reference count is decremented to zero.
	/// </summary>
	/// <returns>A task that represents the asynchronous cleanup operation.</returns>
	protected virtual System.Threading.Tasks.Task OnLastReferenceRemoved()
		=> _lastReferenceRemovedCallback?.Invoke() ?? System.Threading.Tasks.Task.CompletedTask;
}
