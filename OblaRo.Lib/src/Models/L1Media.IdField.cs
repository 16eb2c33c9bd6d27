/*
 * Builds one shared ID field for IL1Media that borrows the index and name of the Document record's
 * "ID" field but reads and writes IL1Media.Id.
 */
using System;
using System.Linq;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Models
{
	public static class L1Media
	{
		static L1Media()
		{
			var idField = Record<Document>.DataFields.Find("ID");
			Guard.IsNotNull(idField, nameof(idField));
			IdField = new DataField<IL1Media, string>(idField.Index, idField.Name, r => r.Id, (r, v) => r.Id = v, null, DataKeyField.None);
		}

		public static DataField IdField { get; }
	}
}
