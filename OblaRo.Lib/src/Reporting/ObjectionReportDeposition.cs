/*
 * Report element that ties a designations column to a deposition, its segments and a vertical
 * range; the transcript-text and header elements build on it.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;

public class ObjectionReportDeposition : ObjectionReportElement {
    #region Properties
    /// <summary>The column this deposition data belongs to.</summary>
    public DesignationsColumn Column { get; set; }

    public RangeI VerticalRange { get; set; }

    public Deposition Deposition { get; set; }

    public IReadOnlyArray<DepositionSegment> Segments { get; set; }

    #endregion
}
