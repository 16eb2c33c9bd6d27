/*
 * Describes one printed page: the records on it, its job, and the session-wide index of its first
 * record. A page with no records counts as a slip sheet.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Printing;

namespace OblaRo.Services;

public class PrinterPageInfo
{
    public PrinterPageInfo(int jobIndex, int nextRecordIndex, IPrintContext printContext) : this(null, jobIndex, nextRecordIndex, printContext)
    {

    }

    public PrinterPageInfo(IReadOnlyArray<IMediaRecord> records, int jobIndex, int firstRecordIndex, IPrintContext printContext)
    {
        PrintContext = printContext;
        Records = records ?? ReadOnlyArray<IMediaRecord>.Empty;
        JobIndex = jobIndex;
        RecordIndex = firstRecordIndex;
    }
    
    public bool IsEquivalent(PrinterPageInfo other)
    {
        return Records?.IsSequenceEquivalent(other?.Records) == true && IsSlipSheet == other?.IsSlipSheet && 
               RecordIndex == other?.RecordIndex && LastRecordIndex == other?.LastRecordIndex && 
               JobIndex == other?.JobIndex;
    }
    
    public IPrintContext PrintContext { get; }
    public IReadOnlyArray<IMediaRecord> Records { get; }
    public bool IsSlipSheet => Records?.Count == 0;
    public int RecordIndex { get; }
    /// <summary>
    /// Records is never null here, so this is RecordIndex plus the record count, one past the
    /// page's last record. For example, index 2 with 3 records gives 5.
    /// </summary>
    public int LastRecordIndex => RecordIndex + Records?.Count ?? 0;
    public int JobIndex { get; }
}
