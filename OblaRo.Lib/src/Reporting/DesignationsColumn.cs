/*
 * Designations column that adds nothing to its base; CloneEmpty returns a fresh instance for
 * CopyTo to fill.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Utils;

/// <summary>Designation(s) column in exported objection report.</summary>
public class DesignationsColumn : DesignationsColumnBase {
    #region Constructor

    public DesignationsColumn() : base(ObjectionReportColumnType.Designations) {}

    #endregion

    #region Object

    public override ObjectionReportColumn CloneEmpty() => new DesignationsColumn();

    #endregion
}
