/*
 * Abstract bases for async-disposable services that keep the application context behind a Lazy, so
 * it is resolved only when AppContext is first read and not at construction. ServiceBase fixes the
 * context type to IOblaRoContext. CaseScopedService also keeps an ICaseContextSource.
 */
using System;

namespace OblaRo.Services;

public abstract class CaseScopedService : ServiceBase
{
    protected CaseScopedService(ICaseContextSource caseContext,
        Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        this.CaseContext = caseContext;
    }

    protected ICaseContextSource CaseContext { get; }
}

public abstract class ServiceBase : ServiceBase<IOblaRoContext>
{
    protected ServiceBase(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
    }

    protected IOblaRoContext OblaRoContext => this.AppContext;
}

public abstract class ServiceBase<TAppContext> : AsyncDisposableObject where TAppContext : IAppContext
{
    private readonly Lazy<TAppContext> _appContext;

    protected ServiceBase(Lazy<TAppContext> appContext)
    {
        this._appContext = appContext;
    }

    /// <summary>
    /// Each read goes through Lazy.Value, so the context is created on the first read and then
    /// reused.
    /// </summary>
    protected TAppContext AppContext => this._appContext.Value;
}
