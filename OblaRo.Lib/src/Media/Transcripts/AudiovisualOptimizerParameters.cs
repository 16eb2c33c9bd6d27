/*
 * Encoding parameters for media optimization with three more serializable switches: keep the
 * original, re-encode, and offset edit lists.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Media.Transcripts;

public class AudiovisualOptimizerParameters : AudiovisualEncodingParameters, IMediaOptimizerParameters
{
    /// <summary>
    /// Re-encoding is on by default; the other two switches start off.
    /// </summary>
    private bool _reencode = true;
    private bool _keepOriginal;
    private bool _offsetEditLists;

    /// <summary>
    /// Returns the derived type, so an empty clone still carries these switches.
    /// </summary>
    public override AudiovisualEncodingParameters CloneEmpty() =>
        new AudiovisualOptimizerParameters();

    /// <summary>
    /// The base fields are registered first. The three switches then follow under their property
    /// names, each with a getter and a setter, so they are saved and restored along with the rest.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        
        fields
            .ForType<AudiovisualOptimizerParameters>()
            .Add(nameof(KeepOriginal), r => r.KeepOriginal, (r, v) => r.KeepOriginal = v)
            .Add(nameof(Reencode), r => r.Reencode, (r, v) => r.Reencode = v)
            .Add(nameof(OffsetEditLists), r => r.OffsetEditLists, (r, v) => r.OffsetEditLists = v);
    }

    public bool KeepOriginal
    {
        get => _keepOriginal;
        set => Notifier.SetProperty(ref _keepOriginal, value);
    }
    
    public bool Reencode
    {
        get => _reencode;
        set => Notifier.SetProperty(ref _reencode, value);
    }

    public bool OffsetEditLists
    {
        get => _offsetEditLists;
        set => Notifier.SetProperty(ref _offsetEditLists, value);
    }
}
