namespace OblaRo.IO.Import
{
  /// <summary>
  /// A message regarding importing a file or stream.
  /// </summary>
  public class ImportMessage : FileStatus, IImportMessage
  {
    /// <summary>
    /// Gets the importer for the file.
    /// </summary>
    public IImport? Import { get; set; }

    /// <summary>
    /// Gets the displayable status as a string.
    /// </summary>
    public override string Summary => $"{Import?.DisplayName ?? "Unknown"}\t{Message}";
  }
}
