namespace OblaRo.Models;

/// <summary>
/// Information shown for a scene, tied to the scene by its database id.
/// </summary>
public interface ISceneInfo
{
    DatabaseId SceneId { get; }
}
