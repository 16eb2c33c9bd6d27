// Stand-in for MvvmCross (not served by the package registry): the app, which registers how it starts.
using MvvmCross.Exceptions;

namespace MvvmCross.ViewModels;

/// <summary>Runs the first steps of the app once the setup is done.</summary>
public interface IMvxAppStart
{
    bool IsStarted { get; }

    Task StartAsync(object? hint = null);
}

public abstract class MvxApplication
{
    /// <summary>
    /// Called by the setup once the container holds the app's services; overrides register the
    /// app start here.
    /// </summary>
    public virtual void Initialize()
    {
        if (Mvx.IoCProvider is null)
            throw new MvxException("The setup must create the IoC provider before the app initializes.");
    }

    protected void RegisterAppStart(IMvxAppStart appStart) => Mvx.IoCProvider.RegisterSingleton(appStart);
}
