namespace OblaRo.Models;

/// <summary>
/// Represents a timed scene in a script.
/// </summary>
public interface ISceneRecord : IL2Media, IChildMediaRecord<ISceneAttributes>, IRecordWithAttachment, IHasDuration
{
    /// <summary>
    /// Hides the base Parent so scenes return their owning script.
    /// </summary>
    new IScriptRecord Parent { get; }
    /// <summary>
    /// Indicates whether the specific <paramref name="type"/> is the
    /// type of <see cref="IMediaRecord"/> to use as an attachment.
    /// </summary>
    bool OwnsAttachmentType(MediaType type);

    /// <summary>
    /// Gets a value indicating whether or not the scene item directly stores an attachment.
    /// </summary>
    bool OwnsAttachment { get; }
}
