namespace OblaRo.Models;

/// <summary>
/// A media record that has child media, such as a document with pages.
/// </summary>
public interface IParentMediaRecord : IParentRecord, IMediaRecord
{
}
