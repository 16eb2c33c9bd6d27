using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IImportCommand"/>.</para>
/// </summary>

public interface IImportCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    ///   Gets the <see cref="IReadOnlyArray{T}"/> of <see cref="string"/> file paths to import.</para>
    /// </summary>

    IReadOnlyArray<string> Paths { get; }

    /// <summary>
    ///   Gets the <see cref="ImportFormat"/> that should be used when reading data from files.</para>
    /// </summary>

    ImportFormat Format { get; }
}
