namespace OblaRo.Models;

/// <summary>
/// Level-three media of type <typeparamref name="TSelf"/> under <typeparamref name="TParent"/>,
/// with children of type <typeparamref name="TChild"/>.
/// </summary>
public interface IL3Media<TSelf, TParent, TChild> : IL3Media, IChildRecord<TSelf, TParent>, IParentRecord<TSelf, TChild>
    where TSelf : IL3Media<TSelf, TParent, TChild>
    where TParent : class, IL2Media
    where TChild : class, IL4Media
{
}
