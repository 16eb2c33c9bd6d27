// Stand-in for MvvmCross (not served by the package registry): the setup's steps, in the order the app relies on.
using System.Reflection;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Core;

public abstract class MvxSetup
{
    public abstract IEnumerable<Assembly> GetViewModelAssemblies();

    public abstract IEnumerable<Assembly> GetViewAssemblies();

    protected abstract IMvxIoCProvider CreateIocProvider();

    /// <summary>Fills the registered views container from the lookup found in the view assemblies.</summary>
    protected abstract IMvxViewsContainer InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup);

    /// <summary>The platform's presenter and the dispatcher that runs it on the UI thread.</summary>
    protected abstract IMvxViewDispatcher CreateViewDispatcher();

    protected abstract MvxApplication CreateApp();

    /// <summary>
    /// IoC provider, views container, platform presenter, navigation, view lookup, then the app,
    /// which registers its start.
    /// </summary>
    public void Initialize()
    {
        var ioc = Mvx.IoCProvider = CreateIocProvider();
        ioc.RegisterSingleton<IMvxViewsContainer>(new MvxViewsContainer());
        ioc.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService(CreateViewDispatcher()));

        InitializeViewLookup(FindViews());

        CreateApp().Initialize();
    }

    /// <summary>
    /// Each view class whose name ends in "View" shows the view model class named like it plus
    /// "Model" (MainView, MainViewModel) that fits the view's declared view model; without one,
    /// the declared view model itself.
    /// </summary>
    private Dictionary<Type, Type> FindViews()
    {
        var viewModels = GetViewModelAssemblies().SelectMany(a => a.ExportedTypes)
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IMvxViewModel).IsAssignableFrom(t))
            .ToList();
        var lookup = new Dictionary<Type, Type>();

        foreach (var view in GetViewAssemblies().SelectMany(a => a.ExportedTypes)
                     .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                                 && t.Name.EndsWith("View") && typeof(IMvxView).IsAssignableFrom(t)))
        {
            var declared = view.GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IMvxView<>))
                ?.GetGenericArguments()[0];
            var viewModel = viewModels.FirstOrDefault(t => t.Name == view.Name + "Model" && (declared is null || declared.IsAssignableFrom(t)))
                            ?? declared;

            if (viewModel is not null && !lookup.ContainsKey(viewModel))
                lookup.Add(viewModel, view);
        }
        return lookup;
    }
}
