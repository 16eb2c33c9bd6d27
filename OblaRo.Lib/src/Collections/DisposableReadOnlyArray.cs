using System;
using System.Collections.Generic;

namespace OblaRo.Collections;

/// <summary>
/// Creates an immutable clone of a list which may be enumerated
/// Thread-safely as long as it can capture a snapshot of the source list.
/// </summary>
public class DisposableReadOnlyArray<T> : ReadOnlyArray<T>, IDisposableReadOnlyArray<T>
	where T : IDisposable
{
	#region Fields

	public static IDisposableReadOnlyArray<T> Empty { get; } = new DisposableReadOnlyArray<T>(ReadOnlyArray<T>.Empty);

	#endregion

	#region Construction

	public DisposableReadOnlyArray(IReadOnlyArray<T> source)
		: base(source)
	{
	}

	public DisposableReadOnlyArray(T[] source, bool useAsStorage = false)
		: base(source, useAsStorage)
	{
	}

	public DisposableReadOnlyArray(List<T> source, bool useAsStorage = false)
		: base(source, useAsStorage)
	{
	}

	public DisposableReadOnlyArray(ICollection<T> source)
		: base(source)
	{
	}

	#endregion

	#region Methods

	public void Dispose()
	{
		foreach (var item in this)
		{
			// Null elements are skipped.
			item?.Dispose();
		}
	}

	#endregion
}
