/*
 * Holds tuning values for an ffmpeg-based player: a shared-library folder, video and audio block
 * cache sizes, decoding and rendering flags, audio sync and sample buffer settings, an audio
 * output name and a diagnostic logging flag. The constructor applies defaults. Those defaults also
 * empty the inherited hardware decoder, video renderer and audio renderer option lists and clear
 * each selection. CopyTo runs the base copy and then copies every field declared here, but only
 * into another FFmpegPlayerSettings. Each setter writes its backing field through the shared
 * Notifier.
 */
namespace OblaRo.Settings;

public class FFmpegPlayerSettings : AudiovisualPlayerSettings
{
  private string _ffMpegSharedPath;
  private bool _skipH264LoopFilter;
  private int _videoBlockCache;
  private int _audioBlockCache;
  private bool _isFastDecodingEnabled;
  private bool _useParallelizedDecoding;
  private bool _useParallelizedRendering;
  private float _maxResolution;
  private bool _isAudioSyncEnabled;
  private bool _isLowDelayDecodingEnabled;
  private int _sampleBufferDuration;
  private int _sampleBufferCount;
  private bool _enableAudioDiagnosticLogging;
  private string _audioOutput;

  public FFmpegPlayerSettings()
  {
    // SetDefaults is sealed, so this virtual call from the constructor runs this class's version
    // and not a subclass override.
    SetDefaults();
  }

  public sealed override void SetDefaults()
  {
    base.SetDefaults();

    // This path is relative and ends in a slash, unlike the encoder and probe paths, which point
    // at an executable file.
    FFmpegSharedPath = "./ffmpeg-shared/";
    VideoBlockCache = 8;
    AudioBlockCache = 192;
    UseParallelizedDecoding = false;
    UseParallelizedRendering = false;
    IsAudioSyncEnabled = true;
    MaxResolution = 0;
    SkipH264LoopFilter = true;
    SampleBufferCount = 64;
    SampleBufferDuration = 200;

    // Each option list is cleared together with its selected value, so after defaults no decoder
    // or renderer is offered and none is chosen.
    HardwareDecoderOptions.Clear();
    HardwareDecoder = null;
    VideoRendererOptions.Clear();
    VideoRenderer = null;
    AudioRendererOptions.Clear();
    AudioRenderer = null;

    // IsFastDecodingEnabled and IsLowDelayDecodingEnabled are not reset here. A new instance has
    // them false from field initialization, but calling SetDefaults on an existing instance leaves
    // their current values.
    AudioOutput = null;
    EnableAudioDiagnosticLogging = false;
  }

  public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    // A destination of another player settings type gets only what the base copy sets.
    if (destination is FFmpegPlayerSettings destFF)
    {
      // Every field in this class is assigned directly, including the two flags that SetDefaults
      // leaves alone. The strings are immutable, so sharing their references is the same as
      // copying them.
      destFF.FFmpegSharedPath = FFmpegSharedPath;
      destFF.SkipH264LoopFilter = SkipH264LoopFilter;
      destFF.VideoBlockCache = VideoBlockCache;
      destFF.AudioBlockCache = AudioBlockCache;
      destFF.UseParallelizedDecoding = UseParallelizedDecoding;
      destFF.UseParallelizedRendering = UseParallelizedRendering;
      destFF.MaxResolution = MaxResolution;
      destFF.IsFastDecodingEnabled = IsFastDecodingEnabled;
      destFF.IsAudioSyncEnabled = IsAudioSyncEnabled;
      destFF.IsLowDelayDecodingEnabled = IsLowDelayDecodingEnabled;
      destFF.SampleBufferCount = SampleBufferCount;
      destFF.SampleBufferDuration = SampleBufferDuration;

      destFF.AudioOutput = AudioOutput;
      destFF.EnableAudioDiagnosticLogging = EnableAudioDiagnosticLogging;
    }
  }

  public override AudiovisualPlayerSettings CloneEmpty()
  {
    // The result already holds this class's defaults from the constructor.
    return new FFmpegPlayerSettings();
  }

  public string FFmpegSharedPath
  {
    get => _ffMpegSharedPath;
    set => this.Notifier.SetProperty(ref _ffMpegSharedPath, value);
  }

  public bool SkipH264LoopFilter
  {
    get => _skipH264LoopFilter;
    set => this.Notifier.SetProperty(ref _skipH264LoopFilter, value);
  }

  public int VideoBlockCache
  {
    get => _videoBlockCache;
    set => this.Notifier.SetProperty(ref _videoBlockCache, value);
  }

  public int AudioBlockCache
  {
    get => _audioBlockCache;
    set => this.Notifier.SetProperty(ref _audioBlockCache, value);
  }

  public int SampleBufferCount
  {
    get => _sampleBufferCount;
    set => this.Notifier.SetProperty(ref _sampleBufferCount, value);
  }

  public int SampleBufferDuration
  {
    get => _sampleBufferDuration;
    set => this.Notifier.SetProperty(ref _sampleBufferDuration, value);
  }

  public bool UseParallelizedDecoding
  {
    get => _useParallelizedDecoding;
    set => this.Notifier.SetProperty(ref _useParallelizedDecoding, value);
  }

  public bool UseParallelizedRendering
  {
    get => _useParallelizedRendering;
    set => this.Notifier.SetProperty(ref _useParallelizedRendering, value);
  }

  public bool IsAudioSyncEnabled
  {
    get => _isAudioSyncEnabled;
    set => this.Notifier.SetProperty(ref _isAudioSyncEnabled, value);
  }

  public bool IsFastDecodingEnabled
  {
    get => _isFastDecodingEnabled;
    set => this.Notifier.SetProperty(ref _isFastDecodingEnabled, value);
  }

  public bool IsLowDelayDecodingEnabled
  {
    get => _isLowDelayDecodingEnabled;
    set => this.Notifier.SetProperty(ref _isLowDelayDecodingEnabled, value);
  }

  public float MaxResolution
  {
    get => _maxResolution;
    set => this.Notifier.SetProperty(ref _maxResolution, value);
  }

  public string AudioOutput
  {
    get => _audioOutput;
    set => this.Notifier.SetProperty(ref _audioOutput, value);
  }

  public bool EnableAudioDiagnosticLogging
  {
    get => _enableAudioDiagnosticLogging;
    set => this.Notifier.SetProperty(ref _enableAudioDiagnosticLogging, value);
  }
}
