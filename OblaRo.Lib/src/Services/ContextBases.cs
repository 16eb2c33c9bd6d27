/*
 * Abstract bases for observable context objects that keep the application context passed to their
 * constructor. ContextBase fixes that context to IOblaRoContext. CaseScopedContext also keeps an
 * ICaseContext alongside it.
 */
using System;

namespace OblaRo.Services;

public abstract class CaseScopedContext : ContextBase
{
    protected CaseScopedContext(ICaseContext caseContext, IOblaRoContext oblaRoContext) : base(oblaRoContext)
    {
        CaseContext = caseContext;
    }
        
    protected ICaseContext CaseContext { get; }
}

public abstract class ContextBase : ContextBase<IOblaRoContext>
{
    protected ContextBase(IOblaRoContext oblaRoContext) : base(oblaRoContext)
    {
    }

    protected IOblaRoContext OblaRoContext => this.AppContext;
}

public abstract class ContextBase<TAppContext> : ObservableObject where TAppContext : IAppContext
{
    protected ContextBase(TAppContext appContext)
    {
        this.AppContext = appContext;
    }
        
    protected TAppContext AppContext { get; }
}
