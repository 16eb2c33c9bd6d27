using OblaRo.Services;
using OblaRo.Threading;
using static OblaRo.ServiceRegistrationAttribute;

namespace OblaRo.Windows.Services
{
    /// <summary>
    /// The <see cref="IDispatcher"/> that will be used to perform all image reading
    /// and writing, on a thread of its own.
    /// </summary>
    [OblaRo.ServiceRegistrationAttribute(instanceScope: singleton, typeof(IImageWriterDispatcher))]
    public class ImageWriterDispatcher : WindowsDispatcher, IImageWriterDispatcher
    {
        /// <summary>
        /// Starts a dedicated dispatcher thread with the given name, so all image reads and writes
        /// run serialized on it rather than the UI thread.
        /// </summary>
        public ImageWriterDispatcher()
            : base(StartDispatcher("OblaRo Image Writer Thread"), false)
        { }
    }
}
