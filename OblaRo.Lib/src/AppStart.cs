using MvvmCross.ViewModels;

using OblaRo.Services;

namespace OblaRo
{
    /// <summary>
    /// Starts the application through its context: starting runs the context's Startup, and the
    /// start counts as done once the context reports it has started.
    /// </summary>
    public class AppStart : IMvxAppStart
    {
        private readonly IAppContext _appContext;

        public AppStart(IAppContext appContext)
        {
            _appContext = appContext;
        }

        public bool IsStarted => _appContext.IsStarted;

        public Task StartAsync(object? hint = null) => _appContext.Startup();
    }
}
