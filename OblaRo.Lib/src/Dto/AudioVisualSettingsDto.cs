/*
 * Converts audiovisual playback settings to and from a serializable form. The constructor takes a
 * snapshot of a live settings object, and CopyTo writes the stored values back onto an existing
 * one. TimeSpan values are stored as seconds in double ValueDto wrappers. The four rate lists are
 * stored as strings built by DataValue.Serialize, and the player, encoder and probe sections
 * become nested DTOs. CopyTo sets a destination property only when its stored value can be read
 * back, so a document that leaves out a setting keeps the destination's current value.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;


namespace OblaRo.Dto;

[ XmlType( "AudioVisualSettings" ) ]
public class AudioVisualSettingsDto : DataTransferObject<AudiovisualSettings>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor; every property starts null until
    /// deserialization fills it.
    /// </summary>
    public AudioVisualSettingsDto()

    { }


    /// <summary>
    /// Each interval is captured through TotalSeconds, so fractional seconds survive: a 1.5 s step
    /// is stored as 1.5, and CopyTo rebuilds it with TimeSpan.FromSeconds(1.5).
    /// </summary>
    public AudioVisualSettingsDto( AudiovisualSettings s )
    {
        ContinuousSeekForwardInterval = Dto.Create( s.ContinuousSeekForwardInterval.TotalSeconds );
        ContinuousSeekReverseInterval = Dto.Create( s.ContinuousSeekReverseInterval.TotalSeconds );
        PositionRefreshInterval = Dto.Create( s.PositionRefreshInterval.TotalSeconds );
        // The rate arrays are flattened to strings here, and CopyTo reverses this with
        // DataValue.TryDeserializeEach into IReadOnlyArray<float>.
        SlowForwardRates = DataValue.Serialize( s.SlowForwardRates, 4 );
        SlowReverseRates = DataValue.Serialize( s.SlowReverseRates, 4 );
        FastForwardRates = DataValue.Serialize( s.FastForwardRates, 4 );
        FastReverseRates = DataValue.Serialize( s.FastReverseRates, 4 );
        StepLarge = Dto.Create( s.StepLarge.TotalSeconds );
        StepMedium = Dto.Create( s.StepMedium.TotalSeconds );
        StepSmall = Dto.Create( s.StepSmall.TotalSeconds );
        CueStep = Dto.Create( s.CueStep.TotalSeconds );
        ResumePlaybackAfterCueStep = Dto.Create( s.ResumePlaybackAfterCueStep );
        BeginPlaybackWhenPresenting = Dto.Create( s.BeginPlaybackWhenPresenting );
        BlankScreenWhenPresentedDesignationCompletes = Dto.Create( s.BlankScreenWhenPresentedDesignationCompletes );
        // A nested section is wrapped only when it is present; otherwise the DTO property stays
        // null rather than becoming an empty DTO.
        PlayerSettings = s.PlayerSettings != null ? new AudioVisualPlayerSettingsDto( s.PlayerSettings ) : null;
        EncoderSettings = s.EncoderSettings != null ? new AudioVisualEncoderSettingsDto( s.EncoderSettings ) : null;
        ProbeSettings = s.ProbeSettings != null ? new AudioVisualProbeSettingsDto( s.ProbeSettings ) : null;
    }


    /// <summary>
    /// Each property is applied on its own. A value that cannot be read, such as a rate string that
    /// fails to deserialize, is skipped and leaves the destination's existing value in place; the
    /// rest of the copy still runs.
    /// </summary>
    public override void CopyTo( AudiovisualSettings destination, bool deepCopy = false )
    {
        if ( CueStep.TryGetValue( out var cueStep ) )
            destination.CueStep = TimeSpan.FromSeconds( cueStep );
        if ( ResumePlaybackAfterCueStep.TryGetValue( out var resumePlaybackAfterCueStep ) )
            destination.ResumePlaybackAfterCueStep = resumePlaybackAfterCueStep;
        if ( BeginPlaybackWhenPresenting.TryGetValue( out var beginPlaybackWhenPresenting ) )
            destination.BeginPlaybackWhenPresenting = beginPlaybackWhenPresenting;
        if ( ContinuousSeekForwardInterval.TryGetValue( out var continuousSeekForwardInterval ) )
            destination.ContinuousSeekForwardInterval = TimeSpan.FromSeconds( continuousSeekForwardInterval );
        if ( ContinuousSeekReverseInterval.TryGetValue( out var continuousSeekReverseInterval ) )
            destination.ContinuousSeekReverseInterval = TimeSpan.FromSeconds( continuousSeekReverseInterval );
        if ( PositionRefreshInterval.TryGetValue( out var positionRefreshInterval ) )
            destination.PositionRefreshInterval = TimeSpan.FromSeconds( positionRefreshInterval );
        if ( DataValue.TryDeserializeEach( SlowForwardRates, out IReadOnlyArray<float> slowForwardRates ) )
            destination.SlowForwardRates = slowForwardRates;
        if ( DataValue.TryDeserializeEach( SlowReverseRates, out IReadOnlyArray<float> slowReverseRates ) )
            destination.SlowReverseRates = slowReverseRates;
        if ( DataValue.TryDeserializeEach( FastForwardRates, out IReadOnlyArray<float> fastForwardRates ) )
            destination.FastForwardRates = fastForwardRates;
        if ( DataValue.TryDeserializeEach( FastReverseRates, out IReadOnlyArray<float> fastReverseRates ) )
            destination.FastReverseRates = fastReverseRates;
        if ( StepSmall.TryGetValue( out var stepSmall ) )
            destination.StepSmall = TimeSpan.FromSeconds( stepSmall );
        if ( StepMedium.TryGetValue( out var stepMedium ) )
            destination.StepMedium = TimeSpan.FromSeconds( stepMedium );
        if ( StepLarge.TryGetValue( out var stepLarge ) )
            destination.StepLarge = TimeSpan.FromSeconds( stepLarge );
        // Nested sections are rebuilt through TryCreate into new settings objects, which replace
        // the destination's sections as a whole instead of being merged into them.
        if ( PlayerSettings.TryCreate( out AudiovisualPlayerSettings playerSettings ) )
            destination.PlayerSettings = playerSettings;
        if ( EncoderSettings.TryCreate( out AudiovisualEncoderSettings encoderSettings ) )
            destination.EncoderSettings = encoderSettings;
        if ( ProbeSettings.TryCreate( out AudiovisualProbeSettings probeSettings ) )
            destination.ProbeSettings = probeSettings;
        if ( BlankScreenWhenPresentedDesignationCompletes.TryGetValue( out
                var blankScreenWhenPresentedDesignationCompletes ) )
            destination.BlankScreenWhenPresentedDesignationCompletes = blankScreenWhenPresentedDesignationCompletes;
    }


    public AudioVisualPlayerSettingsDto? PlayerSettings { get; set; }

    public AudioVisualEncoderSettingsDto? EncoderSettings { get; set; }

    public AudioVisualProbeSettingsDto? ProbeSettings { get; set; }

    /// <summary>
    /// CueStep, the Step properties and the interval properties hold seconds as doubles, not
    /// TimeSpan values.
    /// </summary>
    public ValueDto<double>? CueStep { get; set; }

    public ValueDto<bool>? ResumePlaybackAfterCueStep { get; set; }

    public ValueDto<bool>? BeginPlaybackWhenPresenting { get; set; }

    public ValueDto<double>? StepLarge { get; set; }

    public ValueDto<double>? StepMedium { get; set; }

    public ValueDto<double>? StepSmall { get; set; }

    /// <summary>
    /// Rates are kept as strings, in the format DataValue produces, instead of as arrays of
    /// numbers.
    /// </summary>
    public string? SlowForwardRates { get; set; }

    public string? SlowReverseRates { get; set; }

    public string? FastForwardRates { get; set; }

    public string? FastReverseRates { get; set; }

    public ValueDto<double>? ContinuousSeekForwardInterval { get; set; }

    public ValueDto<double>? ContinuousSeekReverseInterval { get; set; }

    public ValueDto<double>? PositionRefreshInterval { get; set; }

    public ValueDto<bool>? BlankScreenWhenPresentedDesignationCompletes { get; set; }
} // class AudioVisualSettingsDto
