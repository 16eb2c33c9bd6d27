namespace OblaRo.Reporting;

using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;

/// <summary>Models an exported report.</summary>
public abstract class Report : Disposable {

    /// <summary>
    /// Paths is fixed at construction; the other properties are set afterwards.
    /// </summary>
    protected Report(IPaths paths) {
        Paths = paths;
    }

    public string FilenameWithoutExtension { get; set; }

    /// <summary> Report name, typically used for tab or sheet name.</summary>
    public string ReportName { get; set; }

    public ReportStyle Style { get; set; }

    public ReportCoverPageOptions CoverPage { get; set; }

    /// <summary>
    /// Default 1.0 keeps every text lightness.
    /// </summary>
    public float MaxPerceivedTextLightness { get; set; } = 1.0f;

    public IPaths Paths { get; }

}
