using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto
{
	/// <summary>
	/// Data transfer object for the <see cref="Nullable{T}"/> type.
	/// </summary>
	[Serializable]
	public struct NullableDto<T> : IXmlSerializable where T : struct
	{
		/// <summary>
		/// A default instance has HasValue false and stands for null; only the constructor or
		/// ReadXml sets it true.
		/// </summary>
		private T _value;

		/// <summary>
		/// Initializes a new instance of the <see cref="NullableDto{T}"/> struct.
		/// </summary>
		public NullableDto(T value)
		{
			_value = value;
			HasValue = true;
		}

		/// <inheritdoc />
		public override readonly bool Equals(object other)
		{
			// Compares against a boxed T, not another NullableDto, so a wrapped 5 equals 5, and an
			// empty instance equals only null.
			return HasValue ? null != other && _value.Equals(other) : other == null;
		}
		
		/// <inheritdoc />
		public override readonly int GetHashCode()
		{
			// An empty instance hashes to 0, the same as a wrapped value whose hash is 0.
			return HasValue ? _value.GetHashCode() : 0;
		}

		/// <inheritdoc />
		public override readonly string ToString()
		{
			return HasValue ? _value.ToString() : "";
		}

		#region Equality Operators

		public static bool operator ==(T? x, NullableDto<T> y)
		{
			// Two empty values are equal, but an empty value never equals a present one.
			return (!x.HasValue && !y.HasValue) || (x.HasValue && y.TryGetValue(out var value) && EqualityComparer<T>.Default.Equals(x.Value, value));
		}

		public static bool operator !=(T? x, NullableDto<T> y)
		{
			return !(x == y);
		}

		public static bool operator ==(NullableDto<T> x, T? y)
		{
			// The reversed operand order delegates to the T? forms, so both orders give the same
			// result.
			return y == x;
		}

		public static bool operator !=(NullableDto<T> x, T? y)
		{
			return y != x;
		}

		#endregion



		
		//
		// Public Properties
		//
		
		/// <summary>
		/// Gets a boolean value indicating whether this instance has been assigned a value.
		/// </summary>
		public bool HasValue { get; private set; }
		
		/// <summary>
		/// Gets the wrapped value.
		/// </summary>
		public readonly T Value {
			get {
				if (!HasValue) Guard.Throw(new InvalidOperationException());
				return _value;
			}
		}



		//
		// IXmlSerializable Implementation
		//

		/// <inheritdoc />
		public readonly XmlSchema GetSchema()
		{
			return null; // not implemented
		}

		/// <inheritdoc />
		public void ReadXml(System.Xml.XmlReader reader)
		{
			// HasValue follows the read's success, so a failed read leaves the instance empty.
			HasValue = reader.TryReadValue(out _value);
		}

		/// <inheritdoc />
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			// An empty instance writes no content.
			if (HasValue)
				writer.Write(Value);
		}
	}
}
