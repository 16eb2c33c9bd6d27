using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Platform subclasses supply the clipboard access; Serializer is available to them for record
/// data.
/// </summary>
public abstract class ClipboardService : ServiceBase, IClipboardService
{
    protected ClipboardService(IClipboardSerializer serializer, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        Serializer = serializer;
    }

    protected IClipboardSerializer Serializer { get; }

    public abstract Task Set(string value);
    public abstract Task Set(IReadOnlyArray<IRecord> records);

    public abstract bool HasText { get; }

    /// <summary>
    /// Gets a strongly typed value or null if it is unsupported.
    /// </summary>
    /// <returns>A value indicating whether text is available.</returns>
    public abstract Task<ClipboardResult<string>> GetText();

    public abstract bool HasRecords { get; }
    public abstract ClipboardResult<IReadOnlyArray<IRecord>> GetRecords();
}
