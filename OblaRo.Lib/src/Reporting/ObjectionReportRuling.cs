/*
 * Report element for one ruling remark, linked to its column and, through RespondedTo, to the
 * objection it rules on.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;

public class ObjectionReportRuling : ObjectionReportElement {
    #region Properties

    public RulingsColumn Column { get; set; }

    public ObjectionReportObjection RespondedTo { get; set; }

    public Remark Ruling { get; set; }

    #endregion
}
