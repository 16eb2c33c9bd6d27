/*
 * Precomputes views over a set of field descriptions: all fields and their names, the primary key,
 * an optional parent foreign key and the remaining fields.
 */
using Autofac;
using Humanizer;
using System.Linq.Expressions;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Data;

public class DataFieldsInfo
{
	public DataFieldsInfo(IReadOnlyArray<DataFieldInfo> fields)
	{
		All = fields;
		AllFieldNames = fields.SelectToReadOnly(f => f.Name);


		var pkField = fields.FirstOrDefault(f => f.IsPrimaryKey);
		// A field list without a primary-key field is rejected here. If several fields are
		// flagged, only the first becomes PrimaryKeyField and the others stay in
		// NonPrimaryKeyFields.
		Guard.IsNotNull(pkField, nameof(pkField));
		PrimaryKeyField = pkField;

		ParentForeignKeyField = fields.FirstOrDefault(f => f.IsParentForeignKey);
		NonPrimaryKeyFields = fields.Except(PrimaryKeyField.Yield()).ToReadOnly();
		NonPrimaryKeyFieldNames = NonPrimaryKeyFields.SelectToReadOnly(f => f.Name);
		MediaTypeField = fields.Find("MediaType")!;
	}

	public int Count => All.Count;

	/// <summary>
	/// The check ignores case. The primary key's name returns false, because only the parent
	/// foreign key and the non-key fields are checked.
	/// </summary>
	public bool Contains(string name) =>
		string.Equals(ParentForeignKeyField?.Name, name, StringComparison.OrdinalIgnoreCase) ||
		NonPrimaryKeyFieldNames.Contains(name, StringComparer.OrdinalIgnoreCase);

	public DataFieldInfo? this[string name] =>
		All.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

	public IReadOnlyArray<DataFieldInfo> All { get; }
	public IReadOnlyArray<string> AllFieldNames { get; }
	public IReadOnlyArray<DataFieldInfo> NonPrimaryKeyFields { get; }
	public IReadOnlyArray<string> NonPrimaryKeyFieldNames { get; }
	public DataFieldInfo PrimaryKeyField { get; }
	public DataFieldInfo? ParentForeignKeyField { get; }
	public DataFieldInfo MediaTypeField { get; }
}
