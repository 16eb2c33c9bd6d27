/*
 * Registers one shared dispatcher, built by StartDispatcher on a thread named for image writing.
 */
using OblaRo.Threading;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IImageWriterDispatcher))]
public class ImageWriterDispatcher : WpfDispatcher, IImageWriterDispatcher
{
    public ImageWriterDispatcher() : base(StartDispatcher("OblaRo Image Writer Thread"), false)
    {
    }
}
