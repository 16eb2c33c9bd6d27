/*
 * Wraps the running WPF application's dispatcher for print work, so Application.Current must exist
 * when this is constructed.
 */
using System.Windows;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>Dispatcher dedicated to print operations.</summary>
[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IPrintDispatcher))]
public class PrintDispatcher : WpfDispatcher, IPrintDispatcher
{
  public PrintDispatcher() : base(Application.Current.Dispatcher, false) { }
}
