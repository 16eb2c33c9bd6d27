/*
 * Word table made of rows. ToString shows the row count, left blank when Rows is set to null.
 */
using OblaRo.Collections;

namespace OblaRo.Media
{
    public class WordDocumentTable : IWordDocumentTable
    {
        public override string ToString()
            => $"{{Table, {Rows?.Count} rows}}";

        public IReadOnlyArray<IWordDocumentTableRow> Rows { get; set; } = ReadOnlyArray<IWordDocumentTableRow>.Empty;
    }
}
