using System;
using System.Threading.Tasks;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Defines a scope for suspensions of asynchronous operations, providing a mechanism to suspend and resume operations
/// using `using` statements.
/// </summary>
/// <remarks>Use SuspensionScopeAsync to suspend operations within a `using` block, ensuring that each suspension
/// is (in order) disposed of after the code block falls out of scope. This class also accepts an optional callback
/// that is invoked when the scope resumes.</remarks>
public class SuspensionScopeAsync : DeferredActionAsync
{
	/// <summary>
	/// Child scopes are disposed in array order after this scope's own callback.
	/// </summary>
	private readonly SuspensionScopeAsync[] _suspensions;

	/// <summary>
	/// Initializes a new instance of the SuspensionScopeAsync class with the specified child suspensions.
	/// </summary>
	/// <param name="suspensions">The suspensions to suspend within this suspension. Each resumes after this suspension resumes.</param>
	public SuspensionScopeAsync(params SuspensionScopeAsync[] suspensions) : this((Func<Task>?)null, suspensions)
	{
	}

	/// <summary>
	/// Initializes a new instance of the SuspensionScopeAsync class, optionally specifying child suspensions and a
	/// callback to invoke when the scope resumes.
	/// </summary>
	/// <remarks>A SuspensionScopeAsync groups one or more child suspensions that may be suspended and resumed
	/// together. During cleanup, each child is disposed (awaited asynchronously) in order.</remarks>
	/// <param name="resumeCallback">An optional asynchronous callback that is invoked when this scope resumes.</param>
	/// <param name="suspensions">An array of child SuspensionScopeAsync instances that are suspended as part of this suspension. Each child is resumed
	/// after the scope resumes.</param>
	public SuspensionScopeAsync(Func<Task>? resumeCallback, params SuspensionScopeAsync[] suspensions) : base(resumeCallback)
	{
		// The array is stored as given, not copied.
		_suspensions = suspensions;
	}

	/// <summary>
	/// Asynchronously disposes of all child suspensions managed by this instance.
	/// </summary>
	/// <remarks>Call this method to clean up resources associated with child suspensions in an asynchronous
	/// context. This method disposes each child suspension in order. It is not thread-safe; concurrent calls may result
	/// in undefined behavior.</remarks>
	/// <returns>A ValueTask that represents the asynchronous dispose operation.</returns>
	protected override async ValueTask DisposeAsyncCore()
	{
		// Resume suspensions in order.
		foreach (var suspension in _suspensions)
		{
			// Children are awaited one after another, so each finishes resuming before the next
			// starts; an exception stops the rest.
			await suspension.DisposeAsync(); // Allow the suspend scope clean-up
		}
	}
}
