using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an <see cref="IMediaRecord"/> with a file. Use <see cref="TryFindExistingMediaPath"/> to
/// try to locate a file on a source. All media with files are derived from this interface.
/// </summary>
/// <remarks>
/// Derived type instances may be cast to <see cref="IRecordWithFile{TFile}"/>, depending
/// on the actual underlying type, to access file metadata.
/// </remarks>
public interface IMediaRecordWithFile : IMediaRecord, IRecordWithFile
{
    /// <summary>
    /// Returns false when no existing file is found, leaving absolutePath null in that case.
    /// </summary>
    bool TryFindExistingMediaPath(out string? absolutePath);
}

/// <summary>
/// Represents an <see cref="IMediaRecord"/> with attributes of type <typeparamref name="TAttr"/>.
/// </summary>
/// <typeparam name="TAttr">The type of the record's attributes.</typeparam>
public interface IMediaRecord<TAttr> : IMediaRecord
    where TAttr : class, IMediaAttributes
{
    /// <summary>
    /// Typed counterpart of Attributes for records whose attributes are TAttr.
    /// </summary>
    TAttr GetAttributes();
    new TAttr Attributes { get; }
}
