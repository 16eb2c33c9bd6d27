namespace OblaRo.Models;

/// <summary>
/// Represents an L1 media record associated with a file.
/// </summary>
public interface IL1MediaWithFile : IL1Media, IMediaRecordWithFile
{
    /// <summary>
    /// Gets or sets whether the media's file is shared with
    /// another source, that is, if the file is not unique
    /// to this specific record.
    /// </summary>
    bool IsFileShared { get; set; }

    /// <summary>
    /// The name of the file referenced by the source. This may be
    /// an absolute path or a relative path, the latter being relative
    /// to the configured OblaRo case directory.
    /// </summary>
    new string Filename { get; set; }
}
