/*
 * Adds LibVLC start-up options to the player settings, each stored through Notifier.SetProperty,
 * and copies them onto another VLC settings object. CloneEmpty and CopyTo together let code
 * holding only the base type make a copy of the same runtime type.
 */
namespace OblaRo.Settings;

/// <summary>
/// Options for the LibVLC-based player. A null library path leaves the choice of library to the
/// player.
/// </summary>
public class VlcPlayerSettings : AudiovisualPlayerSettings
{
    /// <summary>
    /// The inherited SetDefaults, called by the constructor, cannot reach these fields, so a new
    /// instance starts with null strings and false flags until the setters are used.
    /// </summary>
    private string _libVlcPath;
    private bool _skipH264LoopFilter;
    private bool _disableErrorResilience;
    private bool _disableDecoderBugWorkarounds;
    private bool _enableFastDecoding;
    private bool _useSharedLibVlcInstance;
    private string _additionalArguments;

    public VlcPlayerSettings()
    {
        SetDefaults();
    }

    public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
    {
        // The base fields are copied before the type test, so they reach every destination.
        base.CopyTo(destination, deepCopy);

        // Only a VlcPlayerSettings destination receives these fields; other types get just the
        // base fields.
        if (destination is VlcPlayerSettings vlc)
        {
            vlc.LibVlcPath = LibVlcPath;
            vlc.SkipH264LoopFilter = SkipH264LoopFilter;
            vlc.DisableErrorResilience = DisableErrorResilience;
            vlc.DisableDecoderBugWorkarounds = DisableDecoderBugWorkarounds;
            vlc.EnableFastDecoding = EnableFastDecoding;
            vlc.UseSharedLibVlcInstance = UseSharedLibVlcInstance;
            vlc.AdditionalArguments = AdditionalArguments;
        }
    }

    /// <summary>
    /// Returns a VlcPlayerSettings rather than the base type, so a later CopyTo into the clone
    /// takes the VLC branch there and copies all seven fields.
    /// </summary>
    public override AudiovisualPlayerSettings CloneEmpty() => new VlcPlayerSettings();

    public string LibVlcPath
    {
        get => _libVlcPath;
        set => Notifier.SetProperty(ref _libVlcPath, value);
    }

    public bool SkipH264LoopFilter
    {
        get => _skipH264LoopFilter;
        set => Notifier.SetProperty(ref _skipH264LoopFilter, value);
    }

    public bool DisableErrorResilience
    {
        get => _disableErrorResilience;
        set => Notifier.SetProperty(ref _disableErrorResilience, value);
    }

    public bool DisableDecoderBugWorkarounds
    {
        get => _disableDecoderBugWorkarounds;
        set => Notifier.SetProperty(ref _disableDecoderBugWorkarounds, value);
    }

    public bool EnableFastDecoding
    {
        get => _enableFastDecoding;
        set => Notifier.SetProperty(ref _enableFastDecoding, value);
    }

    public bool UseSharedLibVlcInstance
    {
        get => _useSharedLibVlcInstance;
        set => Notifier.SetProperty(ref _useSharedLibVlcInstance, value);
    }

    /// <summary>
    /// Stored as given. This class neither splits nor checks the argument string.
    /// </summary>
    public string AdditionalArguments
    {
        get => _additionalArguments;
        set => Notifier.SetProperty(ref _additionalArguments, value);
    }
}
