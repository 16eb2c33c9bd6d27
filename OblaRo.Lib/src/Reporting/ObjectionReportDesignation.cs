/*
 * Transcript-text element that also carries its scene, designation and highlighter.
 */
namespace OblaRo.Reporting;

using OblaRo.Models;

public class ObjectionReportDesignation : ObjectionReportTranscriptText {
    #region Properties

    public ISceneRecord Scene { get; set; }

    public Designation Designation { get; set; }

    public Highlighter Highlighter { get; set; }

    #endregion
}
