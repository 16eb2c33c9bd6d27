// Stand-in for MvvmCross (not served by the package registry): a WPF view and a window that is one.
using System.Windows;
using MvvmCross.Binding.BindingContext;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Views;

public interface IMvxWpfView : IMvxView
{
}

/// <summary>A window whose view model is its data context.</summary>
public class MvxWindow : Window, IMvxWpfView
{
    public IMvxViewModel? ViewModel
    {
        get => DataContext as IMvxViewModel;
        set => DataContext = value;
    }

    public IMvxBindingContext BindingContext { get; set; } = null!;
}
