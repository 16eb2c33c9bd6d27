/*
 * Turns DataField lists into DataFieldsInfo by casting each field. Also finds a field by name,
 * ignoring case, and returns the first match or null.
 */
using Autofac;
using OblaRo.Collections;

namespace OblaRo.Data;

public static class DataFieldsExtensions
{
	public static DataFieldsInfo ToInfo(this IDataFields fields) =>
		new DataFieldsInfo(fields.SelectToReadOnly(f => (DataFieldInfo)f));

	public static DataFieldsInfo ToInfo(this IReadOnlyArray<DataField> fields) =>
		new DataFieldsInfo(fields.SelectToReadOnly(f => (DataFieldInfo)f));

	/// <summary>
	/// A search for "mediatype" matches a field named MediaType.
	/// </summary>
	public static DataField? Find(this IReadOnlyArray<DataField> i, string fieldName) =>
		i.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));

	public static DataFieldInfo? Find(this IReadOnlyArray<DataFieldInfo> i, string fieldName) =>
		i.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
}
