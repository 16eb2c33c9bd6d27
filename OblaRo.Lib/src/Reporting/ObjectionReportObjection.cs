/*
 * Report element for one objection remark; it points to the objected-to designation and its
 * column, and collects the responses and rulings attached to it.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;


public class ObjectionReportObjection : ObjectionReportElement {
    #region Properties

    public ObjectionsColumn Column { get; set; }

    public List<ObjectionReportResponse> Responses { get; } = new();

    public List<ObjectionReportRuling> Rulings { get; } = new();

    public ObjectionReportDesignation ObjectedTo { get; set; }

    public Remark Objection { get; set; }

    #endregion
}
