/*
 * Deposition report element subtype with no members of its own.
 */
namespace OblaRo.Reporting;

using OblaRo.Models;

public class ObjectionReportDepositionHeader : ObjectionReportDeposition {
    #region Properties

    #endregion
}
