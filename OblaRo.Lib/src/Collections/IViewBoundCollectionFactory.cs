namespace OblaRo.Collections;

/// <summary>
/// Creates collections that views bind to, each wired up by the container.
/// </summary>
public interface IViewBoundCollectionFactory
{
    IViewBoundCollection<T> Create<T>();
}
