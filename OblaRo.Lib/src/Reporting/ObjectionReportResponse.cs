/*
 * Report element for one response remark, linked to its column and the objection it answers.
 */
namespace OblaRo.Reporting;

using OblaRo.Models;
using OblaRo.Utils;

public class ObjectionReportResponse : ObjectionReportElement {
    #region Properties

    public ResponsesColumn Column { get; set; }

    public ObjectionReportObjection RespondedTo { get; set; }

    public Remark Response { get; set; }

    #endregion
}
