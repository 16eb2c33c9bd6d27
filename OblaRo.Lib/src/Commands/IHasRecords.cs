using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents an object that has a collection of records.</para>
/// </summary>

public interface IHasRecords
{
    /// <summary>
    ///   Gets the <see cref="IReadOnlyArray{T}"/> of <see cref="IRecord"/> records that are associated with this
    ///   object.</para>
    /// </summary>

    IReadOnlyArray<IRecord> Records { get; }
}
