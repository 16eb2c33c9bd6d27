/*
 * Builds and runs a DirectShow filter graph that plays a media file through the LAV splitter
 * source, video decoder and audio decoder, each created straight from a DLL under
 * ./Libraries/lav-x64. Assigning SourcePath calls OpenSource. OpenSource tears down any previous
 * graph, adds the filters and renderers, and then renders every output pin of the source into the
 * renderers already in the graph. On success it raises MediaOpened; on any failure it frees
 * everything and raises MediaFailed. The graph and decoder fields are shared between OpenSource
 * and FreeResources, and the MediaSeeking and MediaControl properties are derived from the graph,
 * so they return null while nothing is open.
 */
using DirectShowLib;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Windows;
using OblaRo.Windows.Win32;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using WPFMediaKit;
using WPFMediaKit.DirectShow.MediaPlayers;
using WPFMediaKit.WPFMediaKit.Interfaces;

namespace OblaRo.Windows.Media;

public class LavPlayerCore : MediaSeekingPlayer
{
    /// <summary>
    /// Used only to log failures to add the audio decoder or audio renderer; those failures do not
    /// abort opening.
    /// </summary>
    static readonly ILog log = LogManager.GetLogger(typeof(LavPlayerCore));

    #region Private Fields

    /// <summary>
    /// The decoder filters are kept here so FreeResources can release them after the graph. They
    /// are reset to null on every teardown.
    /// </summary>
    IBaseFilter _video = null;
    IBaseFilter _audio = null;

    #endregion Private Fields

    #region Public Properties

    public const string DEFAULT_AUDIO_RENDERER_NAME = "Default DirectSound Device";

    /// <summary>
    /// Null whenever no media is open; OpenSource replaces it and FreeResources releases it.
    /// </summary>
    private IGraphBuilder m_graph = null;

    private string m_sourceUri = null;

    public IGraphBuilder Graph
    {
        get { return m_graph; }
    }

    #endregion Public Properties

    protected IMediaContext MediaContext { get; }

    #region C-Tor

    #region Public Constructors

    /// <summary>
    /// The four names set here are the display names the filters receive when added to the graph;
    /// they can be changed before a source is assigned.
    /// </summary>
    public LavPlayerCore(IMediaContext mediaContext)
    {
        MediaContext = mediaContext;
        Splitter = "LAV Splitter";
        SplitterSource = "LAV Splitter Source";
        VideoDecoder = "LAV Video Decoder";
        AudioDecoder = "LAV Audio Decoder";
    }

    #endregion Public Constructors

    #endregion

    /// <summary>
    /// Gets or sets the path of the media source file.
    /// </summary>
    /// 
    public string SourcePath
    {
        get
        {
            VerifyAccess();
            return m_sourceUri;
        }
        // Opening happens immediately on assignment, even if the same path is assigned again; a
        // null or empty value just frees the current graph.
        set
        {
            VerifyAccess();
            m_sourceUri = value;
            OpenSource();
        }
    }

    /// <summary>
    /// Gets or sets type of the video renderer.
    /// </summary>
    /// <remarks>Must be set prior to opening media</remarks>
    public VideoRendererType VideoRenderer { get; set; }

    /// <summary>
    /// An empty name makes InsertAudioRenderer skip adding an audio renderer.
    /// </summary>
    private string m_audioRenderer = DEFAULT_AUDIO_RENDERER_NAME;

    public string AudioRenderer
    {
        get
        {
            VerifyAccess();
            return m_audioRenderer;
        }
        set
        {
            VerifyAccess();
            m_audioRenderer = value;
        }
    }

    public bool Loop { get; set; } = false;

    /// <summary>
    /// Called when a media event has occured
    /// </summary>
    /// <param name="code"></param>
    /// <param name="lParam1"></param>
    /// <param name="lParam2"></param>
    protected override void OnMediaEvent(EventCode code, IntPtr lParam1, IntPtr lParam2)
    {
        // While Loop is true, no event reaches the base handler, not even Complete. Complete is
        // instead answered by rewinding through the MediaPosition setter, which also raises a
        // position change.
        if (Loop)
        {
            if (code == EventCode.Complete)
            {
                //The video has ended.  Loop back to the beginning,
                MediaPosition = 0;
            }
        }
        else
            base.OnMediaEvent(code, lParam1, lParam2);
    }

    public string Splitter { get; set; }
    public string SplitterSource { get; set; }
    public string VideoDecoder { get; set; }
    public string AudioDecoder { get; set; }


    protected virtual void OpenSource()
    {
        // Free any used resources
        FreeResources();

        // No file to play
        if (string.IsNullOrEmpty(this.SourcePath))
            return;

        // Set our source file
        string fileName = SourcePath;

        // Drops the four-character "//?/" prefix before the path is handed to the source filter.
        if (fileName.StartsWith("//?/"))
            fileName = fileName.Substring(4);

        // For over-long paths the short-name form is tried. If the call throws or fills nothing,
        // the long name is kept.
        if (fileName.Length > Constants.Windows.MaxPath)
        {
            var sb = new StringBuilder(Constants.Windows.MaxPath);

            try
            {
                Kernel32.GetShortPathName(fileName, sb, Constants.Windows.MaxPath);
                if (sb.Length > 0)
                    fileName = sb.ToString();
            }
            catch (Exception)
            {

            }
        }

        try
        {
            // Create a new graph object
            m_graph = new FilterGraphNoThread() as IGraphBuilder;
            if (m_graph == null)
                throw new WPFMediaKitException("Could not create a graph");

            var graph2 = m_graph as IFilterGraph2;
            if (graph2 == null)
                throw new WPFMediaKitException("Could not QueryInterface for the IFilterGraph2");

            // The source filter is instantiated from the DLL by class id rather than looked up in
            // the registry. SetSite hands this player to the filter as its site.
            IBaseFilter lavSplitterSource = ComUtil.CreateFromDll<IBaseFilter>("./Libraries/lav-x64/LAVSplitter.ax", new Guid("B98D13E7-55DB-4385-A33D-09FD1BA26338"));

            if (lavSplitterSource is IObjectWithSite splitterSite)
                splitterSite.SetSite(this);


            DsError.ThrowExceptionForHR(m_graph.AddFilter(lavSplitterSource, SplitterSource));
            // Load opens the file; a failing HRESULT throws into the catch below, which tears the
            // graph down.
            DsError.ThrowExceptionForHR(((IFileSourceFilter)lavSplitterSource).Load(fileName, null));


            // If loading already connected the source's "Video" pin to some filter, that filter is
            // disconnected and removed, so the LAV video decoder and the renderer added below are
            // used instead. HasVideo depends only on whether the pin exists.
            IPin videoPin = DsFindPin.ByName(lavSplitterSource, "Video");
            if (videoPin != null)
            {
                IPin connectedTo;
                if (videoPin.ConnectedTo(out connectedTo) >= 0 && connectedTo != null)
                {
                    PinInfo pInfo;
                    connectedTo.QueryPinInfo(out pInfo);

                    FilterInfo fInfo;
                    pInfo.filter.QueryFilterInfo(out fInfo);

                    DirectShowUtil.DisconnectAllPins(m_graph, pInfo.filter);
                    m_graph.RemoveFilter(pInfo.filter);

                    DsUtils.FreePinInfo(pInfo);
                    // QueryFilterInfo returns a graph reference in fInfo, which is released here
                    // to balance it.
                    Marshal.ReleaseComObject(fInfo.pGraph);

                    Marshal.ReleaseComObject(connectedTo);
                    connectedTo = null;
                }
                Marshal.ReleaseComObject(videoPin);
                videoPin = null;

                HasVideo = true;
            }
            else
            {
                HasVideo = false;
            }


            _video = ComUtil.CreateFromDll<IBaseFilter>("./Libraries/lav-x64/LAVVideo.ax", new Guid("EE30215D-164F-4A92-A4EB-9D4C13390F9F"));

            if (_video is IObjectWithSite videoSite)
                videoSite.SetSite(this);

            // Hardware acceleration is configured before the decoder joins the graph.
            AddHwAccel(_video);
            DsError.ThrowExceptionForHR(m_graph.AddFilter(_video, VideoDecoder));

            // A failure here is only logged, so a file can still open with video alone.
            try
            {
                _audio = ComUtil.CreateFromDll<IBaseFilter>("./Libraries/lav-x64/LAVAudio.ax", new Guid("E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491"));

                if (_audio is IObjectWithSite audioSite)
                    audioSite.SetSite(this);

                DsError.ThrowExceptionForHR(m_graph.AddFilter(_audio, AudioDecoder));
            }
            catch (Exception ex)
            {
                log.Error(ex, "Cannot add audio decoder: {0}", AudioDecoder);
            }

            // Add the audio render
            try
            {
                InsertAudioRenderer(AudioRenderer);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Cannot add audio render: {0}", AudioRenderer);
            }

            // The final stage, plug everything in
            var videoRenderer = CreateVideoRenderer(VideoRenderer, m_graph, 2);

            // Attempt to connect the outputs of the source filter
            DsError.ThrowExceptionForHR(lavSplitterSource.EnumPins(out IEnumPins pins));
            var fetched = IntPtr.Zero;
            var pinArray = new IPin[1];
            int connectionsMade = 0;
            if (VideoRenderer == VideoRendererType.VideoMixingRenderer9 && videoRenderer is IVMRMixerControl9 mixerControl)
            {
                mixerControl.GetMixingPrefs(out var pdwMixerPrefs);
                pdwMixerPrefs &= ~VMR9MixerPrefs.RenderTargetMask;
                pdwMixerPrefs |= VMR9MixerPrefs.RenderTargetRGB;
            }

            // Next returns 0 while it fetched a pin. Each pin is rendered only into renderers
            // already in the graph, so no extra renderers are created. A pin that fails to render
            // is skipped, and every fetched pin is released.
            while (pins.Next(pinArray.Length, pinArray, fetched) == 0)
            {
                // Try and render the source pin stream
                if (graph2.RenderEx(pinArray[0], AMRenderExFlags.RenderToExistingRenderers, IntPtr.Zero) >= 0)
                {
                    // Rendering the source filter output suceeded
                    connectionsMade++;
                }
                Marshal.ReleaseComObject(pinArray[0]);
            }

            Marshal.ReleaseComObject(pins);

            // We don't need to the source filter anymore, since it's pins are connected
            Marshal.ReleaseComObject(lavSplitterSource);

            // If none of the streams could be connected, then we have a failure case.
            if (connectionsMade == 0)
                throw new WPFMediaKitException("Could not render any streams from the source Uri");

            SetupFilterGraph((IFilterGraph)m_graph);
        }
        catch (Exception ex)
        {
            // Any exception from building the graph ends here: resources are freed, HasVideo is
            // cleared, and MediaFailed carries the message; MediaOpened is not raised.
            FreeResources();

            HasVideo = false;

            InvokeMediaFailed(new MediaFailedEventArgs(ex.Message, ex));

            return;
        }

        InvokeMediaOpened();

    }

    /// <summary>
    /// Acts only when the filter exposes ILAVVideoSettings. It starts from no acceleration, then
    /// parses the HardwareDecoder setting as an enum name or number. If parsing fails (including
    /// null), auto mode takes the first supported choice of CUDA, QuickSync, DXVA2 native or DXVA2
    /// copy-back. A parsed None leaves acceleration off. Any other parsed value is applied only if
    /// CheckHWAccelSupport returns nonzero. For example, "LAVHWAccel_QuickSync" on a machine
    /// without QuickSync stays at None.
    /// </summary>
    protected void AddHwAccel(IBaseFilter lavVideo)
    {
        if (lavVideo is not ILAVVideoSettings settings)
            return;

        settings.SetRuntimeConfig(true);
        settings.SetHWAccel(LAVHWAccel.LAVHWAccel_None);

        AudiovisualPlayerSettings playerSettings = this.MediaContext.AppSettings.Audiovisuals.PlayerSettings;
        bool auto = false;
        LAVHWAccel hwa;
        if (!Enum.TryParse(playerSettings.HardwareDecoder, out hwa))
        {
            auto = true;
        }

        if (!auto && hwa == LAVHWAccel.LAVHWAccel_None)
            return;

        if (!auto)
        {
            if (settings.CheckHWAccelSupport(hwa) != 0)
            {
                settings.SetHWAccel(hwa);
            }
            return;
        }

        if (settings.CheckHWAccelSupport(LAVHWAccel.LAVHWAccel_CUDA) != 0)
        {
            settings.SetHWAccel(LAVHWAccel.LAVHWAccel_CUDA);
        }
        else if (settings.CheckHWAccelSupport(LAVHWAccel.LAVHWAccel_QuickSync) != 0)
        {
            settings.SetHWAccel(LAVHWAccel.LAVHWAccel_QuickSync);
        }
        else if (settings.CheckHWAccelSupport(LAVHWAccel.LAVHWAccel_DXVA2_Native) != 0)
        {
            settings.SetHWAccel(LAVHWAccel.LAVHWAccel_DXVA2_Native);
        }
        else if (settings.CheckHWAccelSupport(LAVHWAccel.LAVHWAccel_DXVA2_CopyBack) != 0)
        {
            settings.SetHWAccel(LAVHWAccel.LAVHWAccel_DXVA2_CopyBack);
        }
        else if (settings.CheckHWAccelSupport(LAVHWAccel.LAVHWAccel_DXVA2_CopyBack) != 0)
        {
            settings.SetHWAccel(LAVHWAccel.LAVHWAccel_DXVA2_CopyBack);
        }
    }

    /// <summary>
    /// Inserts an instance of the audio render into the Directshow Graph
    /// </summary>
    /// <param name="audioRenderer">Name of the device</param>
    protected virtual void InsertAudioRenderer(string audioRenderer)
    {
        // No audio device to add
        if (string.IsNullOrEmpty(audioRenderer))
            return;
        // The renderer is looked up by device name in the audio renderer category and added to the
        // current graph, so m_graph must already exist.
        AddFilterByName(m_graph, FilterCategory.AudioRendererCategory, audioRenderer);
    }

    /// <summary>
    /// Actually frees the resources used by the player.
    /// </summary>
    protected override void FreeResources()
    {
        // Playback is stopped before filters are removed. MediaClosed is raised only when a graph
        // actually existed, so repeated calls raise it once.
        base.StopInternal();

        if (m_graph != null)
        {
            // Filters are removed while the graph is still alive, and then the graph and both
            // decoder references are released.
            DirectShowUtil.RemoveFilters(m_graph);

            Marshal.ReleaseComObject(m_graph);
            m_graph = null;

            if (_video != null)
                Marshal.ReleaseComObject(_video);

            if (_audio != null)
                Marshal.ReleaseComObject(_audio);

            _video = null;
            _audio = null;

            base.FreeResources();

            InvokeMediaClosed(new EventArgs());
        }
        else
            base.FreeResources();
    }

    #region Overrides

    /// <summary>
    /// Called when the graph times ticks.
    /// Update the actual position property with the current media position.
    /// </summary>
    protected override void OnGraphTimerTick()
    {
        // Position updates from the base tick are skipped unless the graph reports Running. With
        // no graph, MediaControl is null and the base tick still runs.
        var control = MediaControl;
        if (control != null)
        {
            control.GetState(0, out var pfs);
            if (pfs != FilterState.Running)
                return;
        }

        base.OnGraphTimerTick();
    }

    #endregion Overrides

    #region Protected Properties

    /// <summary>
    /// Both are casts of the current graph, so they become null after FreeResources.
    /// </summary>
    protected IMediaSeeking MediaSeeking { get { return m_graph as IMediaSeeking; } }
    protected IMediaControl MediaControl { get { return m_graph as IMediaControl; } }

    #endregion Protected Properties

    public override long MediaPosition
    {
        get
        {
            return base.MediaPosition;
        }
        set
        {
            // The change event fires only when the new value differs from the position read before
            // the set. For example, setting 0 while already at 0 raises nothing, while a loop
            // rewind from the end does raise it.
            var oldPos = base.MediaPosition;

            base.MediaPosition = value;
            if (oldPos != value)
                InvokeMediaPositionChanged(null);
        }
    }
}
