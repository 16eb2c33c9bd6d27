using OblaRo.IO.Export;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IExportCommand"/>.</para>
/// </summary>

public interface IExportCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    ///   Gets the <see cref="ExportFormat"/> that should be used when exporting records.</para>
    /// </summary>

    ExportFormat Format { get; }
}
