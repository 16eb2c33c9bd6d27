using System.Data;

namespace OblaRo.Data;

/// <summary>
/// Reads a value from the current row; false skips the row.
/// </summary>
public delegate bool TryGetValueDelegate<T>(IDataRecord record, out T value);
