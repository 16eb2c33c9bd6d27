/*
 * One printed page of a job: the records on it, its page number and the running index of its first
 * record. A page with no records is a slip sheet, which the job-only constructor creates with -1
 * for the page number and index.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Printing;

public class PrintJobPage
{
    #region Constructors

    public PrintJobPage(IPrintJob printJob) 
        : this(Array.Empty<IMediaRecord>(), -1, -1, printJob)
    {
    }

    public PrintJobPage(IReadOnlyList<IMediaRecord> records, int pageNumber, int firstRecordIndex, IPrintJob printJob)
    {
        Records = records ?? ReadOnlyArray<IMediaRecord>.Empty;
        PageNumber = pageNumber;
        FirstRecordIndex = firstRecordIndex;
        Job = printJob;
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Pages match when their record sequences are equivalent, both are or both are not slip
    /// sheets, and they belong to the same job instance. Page number and FirstRecordIndex are not
    /// compared.
    /// </summary>
    public bool IsEquivalent(PrintJobPage other) => Records?.IsSequenceEquivalent(other?.Records) == true &&  
        IsSlipSheet == other?.IsSlipSheet && Job == other?.Job;
    #endregion Methods

    #region Properties

    public IPrintContext PrintContext => Job.PrintContext;

    public IReadOnlyList<IMediaRecord> Records { get; } = Array.Empty<IMediaRecord>();
    public IPrintJob Job { get; }

    /// <summary>
    /// Derived from the record count, which the constructor keeps non-null by replacing null with
    /// an empty list.
    /// </summary>
    public bool IsSlipSheet => Records.Count == 0;
    public int PageNumber { get; }
    public int FirstRecordIndex { get;  }

    #endregion Properties
}
