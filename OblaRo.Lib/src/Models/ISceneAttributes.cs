namespace OblaRo.Models;

/// <summary>
/// Represents <see cref="ISceneRecord"/> metadata.
/// </summary>
public interface ISceneAttributes : IMediaAttributes, ICanCopyTo<ISceneAttributes>, ICanClone<ISceneAttributes>
{
    /// <summary>
    /// Gets or sets whether the parent synchronized video of
    /// the associated <see cref="ISceneRecord"/> should automatically
    /// advanced to the next scene.
    /// </summary>
    bool IsAutoAdvance { get; set; }
}
