// Stand-in for MvvmCross (not served by the package registry): the container the framework and the app resolve through.
namespace MvvmCross.IoC;

public interface IMvxIoCProvider
{
    T Resolve<T>();

    object Resolve(Type type);

    bool CanResolve(Type type);

    /// <summary>
    /// A registered type is resolved; any other class is constructed, its constructor's
    /// parameters resolved from the container.
    /// </summary>
    object Create(Type type);

    void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class;
}
