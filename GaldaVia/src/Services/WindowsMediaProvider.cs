using System;
using System.IO;

using OblaRo.Commands;
using OblaRo.Media;
using OblaRo.Properties;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services
{
    /// <summary>
    /// A <see cref="IWpfMediaProvider"/> on Windows.
    /// </summary>
    [ServiceRegistrationAttribute(ServiceInstanceScope.Singleton, typeof(IWpfMediaProvider), typeof(IMediaProvider), typeof(IDrawingProvider), typeof(IDocumentProvider), typeof(IAudiovisualProvider), typeof(ITextMetricsProvider))]
    public class WindowsMediaProvider : WpfMediaProvider
    {
        private readonly Func<LavPlayerSettings, IDispatcher, ILavAudiovisualPlayer> _lavPlayerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsMediaProvider"/> class.
        /// </summary>
        /// <param name="tiffPageFactory">The <see cref="ITiffPage"/> factory.</param>
        /// <param name="pdfPageFactory">The <see cref="IPdfPage"/> factory.</param>
        /// <param name="pdfDocumentFactory">The <see cref="IPdfDocument"/> factory.</param>
        /// <param name="wordDocumentFactory">The <see cref="IWordDocument"/> factory.</param>
        /// <param name="imageFileFactory">The <see cref="IImageFile"/> factory.</param>
        /// <param name="audioVisualFileFactory">The <see cref="IAudiovisualFile"/> factory.</param>
        /// <param name="imageFactory">The <see cref="IImageMedia"/> factory.</param>
        /// <param name="audioVisualFactory">The <see cref="IAudiovisualMedia"/> factory.</param>
        /// <param name="ffMpegWaveformProviderFactory">The <see cref="IFFmpegWaveformProvider"/> factory.</param>
        /// <param name="ffMpegEncoderFactory">The <see cref="IFFmpegAudiovisualEncoder"/> factory.</param>
        /// <param name="nativePlayerFactory">The <see cref="IWpfAudiovisualPlayer"/> factory.</param>
        /// <param name="lavPlayerFactory">The <see cref="ILavAudiovisualPlayer"/> factory.</param>
        /// <param name="workList">The work list.</param>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="commandManager">The command manager.</param>
        /// <param name="mediaContext">The media context.</param>
        /// <param name="oblaRoContext">The current <see cref="IOblaRoContext"/>.</param>
        public WindowsMediaProvider(Func<string, ITiffPage> tiffPageFactory, Func<IPdfDocument, int, IPdfPage> pdfPageFactory, Func<string, IPdfDocument> pdfDocumentFactory, Func<string, IWordDocument> wordDocumentFactory, Func<string, IImageFile> imageFileFactory, Func<string, IAudiovisualFile> audioVisualFileFactory, Func<IImageParameters, IImageMedia> imageFactory, Func<IAudiovisualParameters, IAudiovisualMedia> audioVisualFactory, Func<NativePlayerSettings, IDispatcher, IWpfAudiovisualPlayer> nativePlayerFactory, Func<LavPlayerSettings, IDispatcher, ILavAudiovisualPlayer> lavPlayerFactory, Func<IFFmpegWaveformProvider> ffMpegWaveformProviderFactory, Func<FFmpegEncoderSettings, IFFmpegAudiovisualEncoder> ffMpegEncoderFactory, IWorkList workList, Lazy<INavigationService> navigationService, Lazy<ICommandManager> commandManager, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(tiffPageFactory, pdfPageFactory, pdfDocumentFactory, wordDocumentFactory, imageFileFactory, audioVisualFileFactory, imageFactory, audioVisualFactory, nativePlayerFactory, ffMpegWaveformProviderFactory, ffMpegEncoderFactory, workList, navigationService, commandManager, mediaContext, oblaRoContext)
        {
            _lavPlayerFactory = lavPlayerFactory;
        }

        /// <summary>
        /// Gets a new <see cref="IAudiovisualPlayer"/>.
        /// </summary>
        /// <param name="info">The <see cref="IAudiovisualInfo"/>.</param>
        /// <param name="dispatcher">The <see cref="IDispatcher"/>.</param>
        /// <returns>A new <see cref="IAudiovisualPlayer"/>.</returns>
        public override IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher)
        {
            var playerSettings = OblaRoContext.AppSettings.Audiovisuals.PlayerSettings;

            // The info must implement IHasPath; a null info throws ArgumentException here, but an
            // info of another type throws InvalidCastException.
            var path = ((IHasPath)info)?.Path ?? throw new System.ArgumentException("No input path specified.");
            // GetDirectoryName returns null for a root path or a path with no directory part, and
            // both are rejected.
            var directory = Path.GetDirectoryName(path) ?? throw new System.ArgumentException("No input path specified.");
            // Rebuilt from the directory and file name only for the log message; the LAV factory
            // itself is not given the path.
            var newPath = Path.Combine(directory, Path.GetFileName(((IHasPath)info).Path));

            // Which player is used depends only on the type of the configured player settings;
            // anything other than LavPlayerSettings goes to the base provider.
            if (playerSettings is LavPlayerSettings lavPlayerSettings)
            {
                Log.Info($"Using LAV player for media: {newPath}", LogAspect.Audiovisuals | LogAspect.Playback);
                return _lavPlayerFactory(lavPlayerSettings, dispatcher);
            }

            return base.GetAudiovisualPlayer(info, dispatcher);
        }
    }
}
