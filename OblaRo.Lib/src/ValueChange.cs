/*
 * Pairs a new value with an old one and records at construction whether they differ. It comes as a
 * read-only generic struct for equatable value types and as a float-only struct. Changed uses
 * Equals, so for floats two NaN values count as unchanged.
 */
using System;

namespace OblaRo
{
	public readonly struct ValueChange<T> where T : struct, IEquatable<T>
	{
		/// <summary>
		/// oldValue defaults to default(T), so for int, new ValueChange&lt;int&gt;(5) reports
		/// Changed as true and new ValueChange&lt;int&gt;(0) reports false.
		/// </summary>
		public ValueChange(T newValue, T oldValue = default)
		{
			NewValue = newValue;
			OldValue = oldValue;
			Changed = !NewValue.Equals(OldValue);
		}

		public static ValueChange<T> Create(T newValue, T oldValue = default)
		{
			return new ValueChange<T>(newValue, oldValue);
		}

		public bool Changed { get; }

		public T OldValue { get; }

		public T NewValue { get; }
	}

	public struct ValueChange
	{
		public ValueChange(float newValue, float oldValue = 0f)
		{
			NewValue = newValue;
			OldValue = oldValue;
			Changed = !NewValue.Equals(OldValue);
		}

		/// <summary>
		/// Returns the generic ValueChange&lt;T&gt;, not this float-only type.
		/// </summary>
		public static ValueChange<T> Create<T>(T newValue, T oldValue = default) where T : struct, IEquatable<T>
		{
			return new ValueChange<T>(newValue, oldValue);
		}

		public bool Changed { get; }

		public float OldValue { get; }

		public float NewValue { get; }
	}
}
