namespace OblaRo.Reporting;

using OblaRo.Models;

/// <summary>The designations the compose objections and counter-designations within a single deposition.</summary>
public class ObjectionReportDesignations : ObjectionReportDeposition {
    #region Properties
    
    /// <summary>
    /// Position of this group among designation groups.
    /// </summary>
    public int Index { get; set; }

    public PageLineRange PageLineRange { get; set; }

    /// <summary>
    /// Objections tied to this group's designations.
    /// </summary>
    public List<ObjectionReportObjection> Objections { get; } = new();

    /// <summary>Affirmative designations (not counter-designations).</summary>
    public List<ObjectionReportDesignation> Designations { get; } = new();

    #endregion
}
