namespace OblaRo.Reporting;

using OblaRo.IO;
using OblaRo.Utils;

/// <summary>Objection report counter designation file, used to import data for export.</summary>
/// <remarks>
/// Example syntax:
/// <code>
/// File "directory/to/pltf-b.mp4" identified at 3/14/2023 1:47:43PM.
/// In OblaRo, beginning 1:57:43PM, highlighting color='#FFFFFF00', ending at 2:8:9.
/// For the full text of the designations see transcript pages 4:11 - 5:2.
/// For the full text of the counters see pages 10:1 - 10:3 and 11:1 - 12:4.
/// </code>
/// </remarks>
public class ObjectionReportCountersFile : ObjectionReportFile {
    #region Constructor

    /// <summary>
    /// The pattern reads two page/line ranges from a two-line text block. The counter range has one
    /// begin page and begin and end lines, so it stays on a single page; the affirmative range has
    /// begin and end page and line.
    /// </summary>
    public ObjectionReportCountersFile(string path, IFileManager fileManager)
        : base(path, fileManager) {

        // Group names are used as spelled here; a reader looking them up must use the same
        // spelling.
        Pattern = @"\[[0-9/ :APM]+\].+\D+" //find " File "
                + @"(?<counterBeginPage>\d+)\D+" //start page
                + @"(?<counterBeginLine>\d+)\D+" //start line
                + @"(?<counterEndLine>\d+)\D*[\r\n]+" //end line, to line
                + @"\D+" //"designations. For the full text of the designations, see transcript pages "
                + @"(?<aaffirmativeBeginPage>\d+)\D+" //start page
                + @"(?<affirmativeBeginLine>\d+)\D+" //start line
                + @"(?<affirmativeEndPage>\d+)\D+" //end page
                + @"(?<affirmativeEndLine>\d+)" //end line
                + @"[\r\n]+";
    }

    #endregion
}
