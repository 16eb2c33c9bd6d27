/*
 * Joins the application and system paths and adds a path comparer.
 */
namespace OblaRo.Services;

public interface IPaths : IAppPaths, ISystemPaths
{
    IPathComparer Comparer { get; }
}
