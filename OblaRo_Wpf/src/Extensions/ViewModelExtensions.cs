using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using OblaRo.Views;
using OblaRo.Windows.Views;

namespace OblaRo.Extensions;
public static class ViewModelExtensions
{
    public static Window? FindWindow ( this ViewModels.IViewModel viewModel )
    {
        var d = viewModel.PlatformView as DependencyObject;

        // A view that is not a Window is passed to WindowHelper to find its host window; a missing
        // view is passed as null.
        if ( d is Window w ) return w;

        return WindowHelper.FindWindow ( d );
    }

    public static IWpfView? GetView ( this ViewModels.IViewModel vm )
    {
        return vm.PlatformView as IWpfView;
    }

    /// <summary>
    /// Opens the menu's view, made through the view loader, as a context menu at the mouse over
    /// <paramref name="target"/> when the menu prepares to show. A menu prepares only while no view
    /// is attached, so the view lets go of it once closed: after its items' clicks and commands,
    /// which run at Render priority after the menu closes.
    /// </summary>
    public static void ShowContextualMenu ( this ViewModels.IContextualMenuViewModel? menu, UIElement target )
    {
        if ( menu is null || !menu.PrepareForShow() ||
            Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>().CreateView( new MvxViewModelInstanceRequest( menu ) ) is not ContextMenu view )
            return;

        view.PlacementTarget = target;
        view.Closed += ( _, _ ) => view.Dispatcher.BeginInvoke( DispatcherPriority.Input, new Action( () => view.DataContext = null ) );
        view.IsOpen = true;
    }
}
