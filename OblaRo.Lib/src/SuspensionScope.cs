using System;

using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Defines a scope for suspensions of operations, providing a mechanism to suspend and resume operations
/// using `using` statements.
/// </summary>
/// <remarks>Use SuspensionScope to suspend operations within a `using` block, ensuring that each suspension
/// is (in order) disposed of after the code block falls out of scope. This class also accepts an optional callback
/// that is invoked when the scope resumes.</remarks>
public class SuspensionScope : DeferredAction
{
	/// <summary>
	/// Child scopes are disposed in array order after this scope's own callback.
	/// </summary>
	private readonly SuspensionScope[] _suspensions;

	/// <summary>
	/// Initializes a new instance of the SuspensionScope class with the specified child suspensions.
	/// </summary>
	/// <param name="suspensions">The suspensions to suspend within this suspension. Each resumes after this suspension resumes.</param>
	public SuspensionScope(params SuspensionScope[] suspensions) : this((Action?)null, suspensions)
	{
	}

	/// <summary>
	/// Initializes a new instance of the SuspensionScope class, optionally specifying child suspensions and a
	/// callback to invoke when the scope resumes.
	/// </summary>
	/// <remarks>A SuspensionScope groups one or more child suspensions that may be suspended and resumed
	/// together. During cleanup, each child is disposed in order.</remarks>
	/// <param name="resumeCallback">An optional callback that is invoked when this scope resumes.</param>
	/// <param name="suspensions">An array of child SuspensionScope instances that are suspended as part of this suspension. Each child is resumed
	/// after the scope resumes.</param>
	public SuspensionScope(Action? resumeCallback, params SuspensionScope[] suspensions) : base(resumeCallback)
	{
		// The array is stored as given, not copied.
		_suspensions = suspensions;
	}

	/// <summary>
	/// Disposes of this scope and, when disposing, all child suspensions managed by this instance.
	/// </summary>
	/// <remarks>This method disposes each child suspension in order. It is not thread-safe; concurrent calls may result
	/// in undefined behavior.</remarks>
	/// <param name="disposing">true if called from Dispose; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		// The base dispose runs first, so this scope's resume callback fires before any child
		// resumes.
		base.Dispose(disposing);
		// Children are disposed only on explicit disposal and never from a finalizer path.
		if (disposing)
		{
			// Resume suspensions in order.
			_suspensions.DisposeEach();
		}
	}
}
