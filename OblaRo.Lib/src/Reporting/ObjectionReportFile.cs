namespace OblaRo.Reporting;

using OblaRo.IO;

/// <summary>Object report file containing designation, counter, objection, response or ruling data.</summary>
public class ObjectionReportFile : TextFile {
    #region Constructor

    /// <summary>
    /// Pattern starts null; subclasses may set it in their constructors.
    /// </summary>
    public ObjectionReportFile(string path, IFileManager fileManager) : base(path, fileManager) { }

    #endregion

    #region Properties

    /// <summary>
    /// Regex text used to pull ranges out of the file.
    /// </summary>
    public string Pattern { get; set; }

    #endregion

}
