// Stand-in for MvvmCross (not served by the package registry): a view's binding context and its owner.
namespace MvvmCross.Binding.BindingContext;

public interface IMvxBindingContext
{
}

public interface IMvxBindingContextOwner
{
    IMvxBindingContext BindingContext { get; set; }
}
