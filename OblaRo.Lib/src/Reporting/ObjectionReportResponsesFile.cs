namespace OblaRo.Reporting;

using OblaRo.IO;
using OblaRo.Utils;

/// <summary>Objection report response designation file, used to import response data for export.</summary>
public class ObjectionReportResponsesFile : ObjectionReportFile {

    /// <summary>
    /// Adds nothing to ObjectionReportFile; Pattern stays unset.
    /// </summary>
    public ObjectionReportResponsesFile(string path, IFileManager fileManager)
        : base(path, fileManager) {

    }
}
