// Stand-in for MvvmCross (not served by the package registry): a presenter that shows and closes views by their presentation attribute.
using MvvmCross.Exceptions;
using MvvmCross.Presenters.Attributes;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Presenters;

public interface IMvxViewPresenter
{
    Task<bool> Show(MvxViewModelRequest request);

    Task<bool> ChangePresentation(MvxPresentationHint hint);

    Task<bool> Close(IMvxViewModel toClose);
}

/// <summary>The show and close action of each presentation attribute type.</summary>
public class MvxPresentationAttributeActions
    : Dictionary<Type, (Func<Type, MvxBasePresentationAttribute, MvxViewModelRequest, Task<bool>> Show,
                        Func<IMvxViewModel, MvxBasePresentationAttribute, Task<bool>> Close)>
{
    /// <summary>Sets the actions of TAttribute, replacing any set before.</summary>
    public void Register<TAttribute>(Func<Type, TAttribute, MvxViewModelRequest, Task<bool>> showAction,
                                     Func<IMvxViewModel, TAttribute, Task<bool>> closeAction)
        where TAttribute : MvxBasePresentationAttribute
    {
        this[typeof(TAttribute)] = ((viewType, attribute, request) => showAction(viewType, (TAttribute)attribute, request),
                                    (viewModel, attribute) => closeAction(viewModel, (TAttribute)attribute));
    }
}

public abstract class MvxAttributeViewPresenter : IMvxViewPresenter
{
    private MvxPresentationAttributeActions? _actions;
    private IMvxViewsContainer? _viewsContainer;

    /// <summary>Filled by RegisterAttributeTypes on first use.</summary>
    protected MvxPresentationAttributeActions AttributeTypesToActionsDictionary
    {
        get
        {
            if (_actions is null)
            {
                _actions = new MvxPresentationAttributeActions();
                RegisterAttributeTypes();
            }
            return _actions;
        }
    }

    protected IMvxViewsContainer ViewsContainer => _viewsContainer ??= Mvx.IoCProvider.Resolve<IMvxViewsContainer>();

    public abstract void RegisterAttributeTypes();

    /// <summary>The attribute of a view whose class carries none.</summary>
    public abstract MvxBasePresentationAttribute CreatePresentationAttribute(Type viewModelType, Type viewType);

    public virtual Task<bool> Show(MvxViewModelRequest request)
    {
        var viewType = ViewsContainer.GetViewType(request.ViewModelType);
        var attribute = GetPresentationAttribute(request.ViewModelType, viewType);
        return GetActions(attribute).Show(viewType, attribute, request);
    }

    public virtual Task<bool> Close(IMvxViewModel toClose)
    {
        var viewModelType = toClose.GetType();
        var attribute = GetPresentationAttribute(viewModelType, ViewsContainer.GetViewType(viewModelType));
        return GetActions(attribute).Close(toClose, attribute);
    }

    public virtual Task<bool> ChangePresentation(MvxPresentationHint hint)
    {
        // Only a close hint is acted on in this stub and any other hint gives false, while
        // MvvmCross also passes other hints to handlers added through AddPresentationHintHandler.
        return hint is MvxClosePresentationHint close ? Close(close.ViewModelToClose) : Task.FromResult(false);
    }

    /// <summary>
    /// Only the view class's attributes are read here, while MvvmCross first lets a view that
    /// implements IMvxOverridePresentationAttribute pick its attribute at run time.
    /// </summary>
    private MvxBasePresentationAttribute GetPresentationAttribute(Type viewModelType, Type viewType)
    {
        // The attribute nearest to the view's own class wins, inherited ones after it.
        return viewType.GetCustomAttributes(typeof(MvxBasePresentationAttribute), true).OfType<MvxBasePresentationAttribute>().FirstOrDefault()
            ?? CreatePresentationAttribute(viewModelType, viewType);
    }

    private (Func<Type, MvxBasePresentationAttribute, MvxViewModelRequest, Task<bool>> Show,
             Func<IMvxViewModel, MvxBasePresentationAttribute, Task<bool>> Close) GetActions(MvxBasePresentationAttribute attribute)
    {
        if (AttributeTypesToActionsDictionary.TryGetValue(attribute.GetType(), out var actions))
            return actions;
        throw new MvxException($"No presentation is registered for {attribute.GetType().Name}.");
    }
}
