// Stand-in for MvvmCross (not served by the package registry): an object that carries a data context.
namespace MvvmCross.Base;

public interface IMvxDataConsumer
{
    object DataContext { get; set; }
}
