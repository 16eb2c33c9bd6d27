using System.Windows;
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
}
