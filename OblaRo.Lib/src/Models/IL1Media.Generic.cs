namespace OblaRo.Models;

/// <summary>
/// Level-one media of type <typeparamref name="TSelf"/> whose children are of type
/// <typeparamref name="TChild"/>.
/// </summary>
public interface IL1Media<TSelf, TChild> : IL1Media, IParentRecord<TSelf, TChild>
    where TSelf : IL1Media<TSelf, TChild>
    where TChild : class, IL2Media
{
}
