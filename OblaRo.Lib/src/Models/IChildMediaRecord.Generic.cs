namespace OblaRo.Models;

/// <summary>
/// Child media whose attributes are of type <typeparamref name="TAttr"/>.
/// </summary>
public interface IChildMediaRecord<TAttr> : IChildMediaRecord, IMediaRecord<TAttr>
    where TAttr : class, IMediaAttributes
{
}
