using OblaRo.Collections;
using OblaRo.IO.Import;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="ImportCommandParameter"/>.
/// </summary>
public interface IImportCommandParameter : IRecordCommandParameter
{
  /// <summary>
  /// Gets or sets the import format for the import.
  /// </summary>
  ImportFormat Format { get; set; }


  /// <summary>
  /// Gets or sets the paths to additional media to import.
  /// </summary>
  IReadOnlyArray<string> Paths { get; set; }
}


/// <summary>
/// Parameter for ImportCommand. It carries the format and, optionally, paths to use instead of
/// prompting the user.
/// </summary>
public class ImportCommandParameter : RecordCommandParameter, IImportCommandParameter
{
  /// <inheritdoc />
  public ImportFormat Format { get; set; }


  /// <inheritdoc />
  public IReadOnlyArray<string> Paths { get; set; }


  // [.ctor]
  public ImportCommandParameter()
  {
    // Require zero or one artifacts to be selected to execute command.
    MinCount = 0;
    // With one selected record, that record becomes the import parent. With none, imports go to
    // the top level.
    MaxCount = 1;
  }

}
