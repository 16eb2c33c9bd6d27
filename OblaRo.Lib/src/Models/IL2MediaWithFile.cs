using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an L2 media record associated with a file.
/// </summary>
public interface IL2MediaWithFile : IL2Media, IMediaRecordWithFile
{
    /// <summary>
    /// Redeclared so both the IL2Media and IMediaRecordWithFile Filename members resolve to one
    /// property.
    /// </summary>
    new string Filename { get; set; }
}
