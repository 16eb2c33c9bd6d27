/*
 * Lists every RecordSourceLocation enum value as a read-only list built once at type
 * initialization.
 */
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo.Data
{
	public static class RecordSourceLocations
	{
		public static IReadOnlyList<RecordSourceLocation> All { get; } = Enum.GetValues(typeof(RecordSourceLocation)).Cast<RecordSourceLocation>().ToReadOnly();
	}
}
