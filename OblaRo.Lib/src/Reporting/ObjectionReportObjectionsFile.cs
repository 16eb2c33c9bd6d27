namespace OblaRo.Reporting;

using OblaRo.IO;
using OblaRo.Utils;

/// <summary>Objection report objection designation file, used to import objection data for export.</summary>
public class ObjectionReportObjectionsFile : ObjectionReportFile {

    /// <summary>
    /// Adds nothing to ObjectionReportFile; Pattern stays unset.
    /// </summary>
    public ObjectionReportObjectionsFile(string path, IFileManager fileManager)
        : base(path, fileManager) {

    }

}
