/*
 * Holds deposition settings kept on a media record: a non-deposition transcript flag, three pro
 * sync activation strings and transcript sync info. Each setter stores through
 * Notifier.SetProperty, and FillSerializableFields adds all five to the base class's fields so
 * they are saved and loaded with the record.
 */
using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Models;

/// <summary>
/// Deposition settings stored with the media record, including transcript sync state.
/// </summary>
public class DepositionAttributes : MediaAttributes<DepositionAttributes>
{
    bool _isNonDepoTranscript;
    public bool IsNonDepoTranscript
    {
        get => _isNonDepoTranscript;
        set => Notifier.SetProperty(ref _isNonDepoTranscript, value);
    }

    /// <summary>
    /// The three activation strings start as null and stay null until set or loaded.
    /// </summary>
    string? _proSyncActivationToken;
    public string? ProSyncActivationToken
    {
        get => _proSyncActivationToken;
        set => Notifier.SetProperty(ref _proSyncActivationToken, value);
    }

    string? _proSyncActivationIntentId;
    public string? ProSyncActivationIntentId
    {
        get => _proSyncActivationIntentId;
        set => Notifier.SetProperty(ref _proSyncActivationIntentId, value);
    }

    string? _proSyncActivationIntentCheckoutUrl;
    public string? ProSyncActivationIntentCheckoutUrl
    {
        get => _proSyncActivationIntentCheckoutUrl;
        set => Notifier.SetProperty(ref _proSyncActivationIntentCheckoutUrl, value);
    }

    /// <summary>
    /// Raised only from the SyncInfo setter, after the new value is stored.
    /// </summary>
    public event EventHandler? SyncInfoChanged;
    TranscriptSyncInfo? _syncInfo;
    public TranscriptSyncInfo? SyncInfo
    {
        get => _syncInfo;
        set
        {
            // SyncInfoChanged fires only when the value actually changes.
            if (Notifier.SetProperty(ref _syncInfo, value, out _))
            {
                // The event fires before OnPropertyChanged, and both see the new value through
                // SyncInfo.
                SyncInfoChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(SyncInfo));
            }
        }
    }

    /// <summary>
    /// Field names are the stored keys, so renaming a property would orphan saved data.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields)
    {
        // Base fields are registered first, then this type's fields are added on top.
        base.FillSerializableFields(fields);
        // IsNonDepoTranscript is saved under the key "IsTrialTranscript" rather than its property
        // name, so saved data under that key loads into this property.
        fields.ForType<DepositionAttributes>()
            .Add(nameof(ProSyncActivationToken),
                r => r.ProSyncActivationToken, (r, v) => r.ProSyncActivationToken = v)
            .Add(nameof(ProSyncActivationIntentId),
                r => r.ProSyncActivationIntentId, (r, v) => r.ProSyncActivationIntentId = v)
            .Add(nameof(ProSyncActivationIntentCheckoutUrl),
                r => r.ProSyncActivationIntentCheckoutUrl,
                (r, v) => r.ProSyncActivationIntentCheckoutUrl = v)
            .Add(nameof(SyncInfo),
                r => r.SyncInfo, (r, v) => r.SyncInfo = v)
            .Add("IsTrialTranscript",
                r => r.IsNonDepoTranscript, (r, v) => r.IsNonDepoTranscript = v);
    }
}
