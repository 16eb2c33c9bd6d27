/*
 * Resolves a TAppContext from the MvvmCross IoC container at startup and registers an AppStart
 * built from it.
 */
using System;
using MvvmCross;
using MvvmCross.ViewModels;

using OblaRo.Services;

namespace OblaRo 
{
    public class App<TAppContext> : MvxApplication where TAppContext : class, IAppContext 
    {
        public override void Initialize() 
        {
            try
            {
                base.Initialize();

                // resolve IAppContext instance
                var appContext = Mvx.IoCProvider.Resolve<TAppContext>();

                // register AppStart
                RegisterAppStart(new AppStart(appContext));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown here, so if resolution fails, no AppStart
                // gets registered.
                Log.DebugOut("ERROR DURING App.Initialize():" + Str.Nl2 + ex.ToString());
                Log.Handle(ex,LogAspect.App_Lifecycle,false);
            }
        }
    }
}
