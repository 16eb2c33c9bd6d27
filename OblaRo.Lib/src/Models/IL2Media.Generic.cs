namespace OblaRo.Models;

/// <summary>
/// Level-two media of type <typeparamref name="TSelf"/> under <typeparamref name="TParent"/>,
/// with children of type <typeparamref name="TChild"/>.
/// </summary>
public interface IL2Media<TSelf, TParent, TChild> : IL2Media, IChildRecord<TSelf, TParent>, IParentRecord<TSelf, TChild>
    where TSelf : IL2Media<TSelf, TParent, TChild>
    where TParent : class, IL1Media
    where TChild : class, IL3Media
{
}
