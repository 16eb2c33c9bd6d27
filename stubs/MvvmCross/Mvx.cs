// Stand-in for MvvmCross (not served by the package registry): the static entry to the IoC provider.
using MvvmCross.IoC;

namespace MvvmCross;

public static class Mvx
{
    /// <summary>The provider the setup creates first; every later step resolves through it.</summary>
    public static IMvxIoCProvider IoCProvider { get; set; } = null!;
}
