/*
 * A Word table as a list of rows.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentTable
{
    IReadOnlyArray<IWordDocumentTableRow> Rows { get; }
}
