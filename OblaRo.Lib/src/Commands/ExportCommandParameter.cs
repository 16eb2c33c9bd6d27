/*
 * Adds the chosen export format to the record selection of a record command parameter.
 */
using OblaRo.IO.Export;

namespace OblaRo.Commands;

public class ExportCommandParameter : RecordCommandParameter, IExportCommandParameter
{
	public ExportFormat Format { get; set; }
}
