// Stand-in for MvvmCross (not served by the package registry): a plugin loads its services into the container.
namespace MvvmCross.Plugin;

public interface IMvxPlugin
{
    void Load();
}
