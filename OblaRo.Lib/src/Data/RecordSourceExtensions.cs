using System;
using System.Linq;
using OblaRo.Models;
namespace OblaRo.Data;

public static class RecordSourceExtensions
{
	/// <summary>
	/// Determines whether the specified type is sourced by this source.
	/// </summary>
	/// <param name="type">The type.</param>
	/// <returns><c>true</c> if the specified type is sourced by this source; otherwise, <c>false</c>.</returns>
	public static bool IsSourceForType<T>(this IRecordSource s) where T : class, IRecord
	{
		return s.IsSourceForAnyType(typeof(T));
	}

	/// <summary>
	/// Determines whether the specified types are sourced by this source.
	/// </summary>
	/// <param name="type">The type.</param>
	/// <returns><c>true</c> if the specified type is sourced by this source; otherwise, <c>false</c>.</returns>
	public static bool IsSourceForAnyType(this IRecordSource s, Type type, params Type?[] additionalTypes)
	{
		// The required type is appended to the others, so any match among them all is enough.
		return s.IsSourceForAnyType(additionalTypes.Append(type).ToArray());
	}
}
