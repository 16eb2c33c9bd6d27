/*
 * Deposition report element holding transcript lines, in a list created together with the object.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;

/// <summary>Designation(s) within a single deposition.</summary>
public class ObjectionReportTranscriptText : ObjectionReportDeposition {
    #region Properties

    public List<TranscriptLine> Lines { get; } = new();

    #endregion
}
