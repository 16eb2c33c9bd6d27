/*
 * Provides one shared IPrintDispatcher instance, built on a separately started dispatcher that is
 * flagged as not the main one.
 */
namespace OblaRo.Services;

using OblaRo.Threading;

[ServiceRegistration(ServiceInstanceScope.Single, typeof(IPrintDispatcher))]
public class PrintDispatcher :
    WpfDispatcher,
    IPrintDispatcher
{
    public PrintDispatcher() :
        base(WpfDispatcher.StartDispatcher("OblaRo Print Thread"), isMainDispatcher: false)
    {
    }
}
