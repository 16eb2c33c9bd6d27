/*
 * SceneAttributes is the concrete scene attribute set. Its generic base adds the IsAutoAdvance
 * flag to the media attributes and serializes it. The explicit ISceneAttributes copy and clone
 * members forward to the base members. CopyTo does nothing when the destination is not a TSelf.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class SceneAttributes : SceneAttributes<SceneAttributes>
{ }

public abstract class SceneAttributes<TSelf> : MediaAttributes<TSelf>, ISceneAttributes
    where TSelf : SceneAttributes<TSelf>, new()
{
    #region ICanCopyTo<ISceneAttributes>

    void ICanCopyTo<ISceneAttributes>.CopyTo(ISceneAttributes destination, bool deepCopy)
    {
        if (destination is TSelf dest) base.CopyTo(dest, deepCopy);
    }
    #endregion

    #region ICanClone<ISceneAttributes>

    ISceneAttributes ICanClone<ISceneAttributes>.Clone(bool deepCopy) => base.Clone(deepCopy);
    #endregion

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<SceneAttributes<TSelf>>()
            .Add("IsAutoAdvance", r => r.IsAutoAdvance, (r, v) => r.IsAutoAdvance = v);
    }

    public bool IsAutoAdvance { get; set; }
}
