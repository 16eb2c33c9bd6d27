namespace OblaRo.Models;

/// <summary>
/// Level-four media of type <typeparamref name="TSelf"/> under <typeparamref name="TParent"/>.
/// </summary>
public interface IL4Media<TSelf, TParent> : IL4Media, IChildRecord<TSelf, TParent>
    where TSelf : IL4Media<TSelf, TParent>
    where TParent : class, IL3Media
{
}
