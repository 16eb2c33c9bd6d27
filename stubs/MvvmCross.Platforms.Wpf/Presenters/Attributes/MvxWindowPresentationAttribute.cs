// Stand-in for MvvmCross (not served by the package registry): a view shown as a window, or as the content of one.
using MvvmCross.Presenters.Attributes;

namespace MvvmCross.Platforms.Wpf.Presenters.Attributes;

public class MvxWindowPresentationAttribute : MvxBasePresentationAttribute
{
    /// <summary>Shown as a dialog: showing ends when the window closes.</summary>
    public bool Modal { get; set; }
}

public class MvxContentPresentationAttribute : MvxBasePresentationAttribute
{
}
