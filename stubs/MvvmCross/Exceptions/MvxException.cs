// Stand-in for MvvmCross (not served by the package registry): the error the framework raises.
namespace MvvmCross.Exceptions;

public class MvxException : Exception
{
    public MvxException(string message) : base(message) { }
}
