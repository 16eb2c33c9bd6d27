// Stand-in for MvvmCross (not served by the package registry): how a view is presented, set on the view's class.
namespace MvvmCross.Presenters.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public abstract class MvxBasePresentationAttribute : Attribute
{
}
