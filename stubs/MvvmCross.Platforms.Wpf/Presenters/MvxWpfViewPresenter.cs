// Stand-in for MvvmCross (not served by the package registry): shows views as windows or as the content of the active window.
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Presenters;

public interface IMvxWpfViewPresenter : IMvxViewPresenter
{
}

public class MvxWpfViewPresenter : MvxAttributeViewPresenter, IMvxWpfViewPresenter
{
    private readonly ContentControl _root;
    private IMvxWpfViewLoader? _wpfViewLoader;

    /// <param name="root">Where content views go while no shown window is active.</param>
    public MvxWpfViewPresenter(ContentControl root)
    {
        _root = root;
    }

    /// <summary>Each shown host (a window, or an element that holds content) and the content views shown in it, newest on top.</summary>
    protected Dictionary<FrameworkElement, Stack<FrameworkElement>> FrameworkElementsDictionary { get; } = new();

    protected IMvxWpfViewLoader WpfViewLoader => _wpfViewLoader ??= Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>();

    public override void RegisterAttributeTypes()
    {
        AttributeTypesToActionsDictionary.Register<MvxWindowPresentationAttribute>(
            (viewType, attribute, request) => ShowWindow(WpfViewLoader.CreateView(request), attribute, request),
            (viewModel, attribute) => CloseWindow(viewModel));
        AttributeTypesToActionsDictionary.Register<MvxContentPresentationAttribute>(
            (viewType, attribute, request) => ShowContentView(WpfViewLoader.CreateView(request), attribute, request),
            (viewModel, attribute) => CloseContentView(viewModel));
    }

    public override MvxBasePresentationAttribute CreatePresentationAttribute(Type viewModelType, Type viewType)
    {
        return typeof(Window).IsAssignableFrom(viewType) ? new MvxWindowPresentationAttribute() : new MvxContentPresentationAttribute();
    }

    /// <summary>An element that is no window is put in a new one. A modal window is shown as a dialog, so this ends when it closes.</summary>
    protected virtual Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
    {
        var window = element as Window ?? new Window { Content = element };
        if (!FrameworkElementsDictionary.ContainsKey(window))
        {
            FrameworkElementsDictionary.Add(window, new Stack<FrameworkElement>());
            window.Closed += (sender, e) => FrameworkElementsDictionary.Remove(window);
        }

        if (window.IsVisible)
            window.Activate();
        else if (attribute.Modal)
            window.ShowDialog();
        else
            window.Show();
        return Task.FromResult(true);
    }

    protected virtual Task<bool> ShowContentView(FrameworkElement element, MvxContentPresentationAttribute attribute, MvxViewModelRequest request)
    {
        ContentControl host = FrameworkElementsDictionary.Keys.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? _root;
        if (!FrameworkElementsDictionary.TryGetValue(host, out var shown))
            FrameworkElementsDictionary.Add(host, shown = new Stack<FrameworkElement>());

        shown.Push(element);
        host.Content = element;
        return Task.FromResult(true);
    }

    protected virtual Task<bool> CloseWindow(IMvxViewModel toClose)
    {
        var window = FrameworkElementsDictionary.Keys.OfType<Window>()
            .FirstOrDefault(w => ViewModelOf(w) == toClose || (w.Content is FrameworkElement content && ViewModelOf(content) == toClose));
        if (window is null)
            return Task.FromResult(false);

        window.Close();
        return Task.FromResult(true);
    }

    /// <summary>The view below the closed one, if any, comes back into its host.</summary>
    protected virtual Task<bool> CloseContentView(IMvxViewModel toClose)
    {
        foreach (var pair in FrameworkElementsDictionary)
        {
            if (pair.Key is not ContentControl host || pair.Value.Count == 0 || ViewModelOf(pair.Value.Peek()) != toClose)
                continue;

            pair.Value.Pop();
            host.Content = pair.Value.Count > 0 ? pair.Value.Peek() : null;
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    private static IMvxViewModel? ViewModelOf(FrameworkElement element)
    {
        return element is IMvxView view ? view.ViewModel : element.DataContext as IMvxViewModel;
    }
}
