using OblaRo.IO;

namespace OblaRo.Services;

/// <summary>
/// The serializer that puts records on the clipboard and reads them back.
/// </summary>
public interface IClipboardSerializer : ISerializer
{
}
