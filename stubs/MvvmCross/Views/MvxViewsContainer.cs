// Stand-in for MvvmCross (not served by the package registry): which view shows which view model.
using System.Collections.Concurrent;
using MvvmCross.Exceptions;

namespace MvvmCross.Views;

public interface IMvxViewsContainer
{
    void AddAll(IDictionary<Type, Type> viewModelViewLookup);

    Type GetViewType(Type viewModelType);
}

public class MvxViewsContainer : IMvxViewsContainer
{
    private readonly ConcurrentDictionary<Type, Type> _views = new();

    /// <summary>A view model already known gets the view given here.</summary>
    public void AddAll(IDictionary<Type, Type> viewModelViewLookup)
    {
        foreach (var pair in viewModelViewLookup)
            _views[pair.Key] = pair.Value;
    }

    public Type GetViewType(Type viewModelType)
    {
        if (_views.TryGetValue(viewModelType, out var viewType))
            return viewType;
        throw new MvxException($"No view is registered for view model {viewModelType.FullName}.");
    }
}
