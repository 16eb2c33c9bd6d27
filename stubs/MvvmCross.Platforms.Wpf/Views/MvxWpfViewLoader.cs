// Stand-in for MvvmCross (not served by the package registry): makes the view of a request and hands it its view model.
using System.Windows;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Views;

public interface IMvxWpfViewLoader
{
    FrameworkElement CreateView(MvxViewModelRequest request);

    FrameworkElement CreateView(Type viewType);
}

public class MvxWpfViewLoader : IMvxWpfViewLoader
{
    /// <summary>The request's own view model, else a new one from the container.</summary>
    public FrameworkElement CreateView(MvxViewModelRequest request)
    {
        var view = CreateView(Mvx.IoCProvider.Resolve<IMvxViewsContainer>().GetViewType(request.ViewModelType));
        var viewModel = (request as MvxViewModelInstanceRequest)?.ViewModelInstance
                        ?? (IMvxViewModel)Mvx.IoCProvider.Create(request.ViewModelType);

        if (view is IMvxView mvxView)
            mvxView.ViewModel = viewModel;
        else
            view.DataContext = viewModel;
        return view;
    }

    /// <summary>Made through the container, so views registered there get their services.</summary>
    public FrameworkElement CreateView(Type viewType) => (FrameworkElement)Mvx.IoCProvider.Create(viewType);
}
