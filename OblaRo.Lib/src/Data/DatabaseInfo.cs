/*
 * Observable database metadata whose dates and health raise change notifications through the
 * notifier. Assigning Health recomputes HealthDescription: Unknown for null, Problem when IsOk is
 * false, otherwise OK. The same assignment also raises IsOk, so bound views follow a single
 * assignment.
 */
using System;

namespace OblaRo.Data;

public class DatabaseInfo : ObservableObject
{
    private DateTime? _createdDate;
    public DateTime? CreatedDate {
        get => _createdDate;
        set => Notifier.SetProperty(ref _createdDate, value);
    }
    private DateTime? _modifiedDate;
    public DateTime? ModifiedDate {
        get => _modifiedDate;
        set => Notifier.SetProperty(ref _modifiedDate, value);
    }

    private DatabaseHealthInfo? _health;
    public DatabaseHealthInfo? Health
    {
        get => _health;
        set
        {
            // IsOk and HealthDescription are raised only when the stored value actually changed.
            if (Notifier.SetProperty(ref _health, value, out _, true))
            {
                OnHealthChanged();
                OnPropertyChanged(nameof(IsOk));
                OnPropertyChanged(nameof(Health));
            }
        }
    }
    /// <summary>
    /// Null when no health info is set, which lets views show an undetermined state.
    /// </summary>
    public bool? IsOk => Health?.IsOk;

    private string _healthDescription = "Unknown";
    public string HealthDescription {
        get => _healthDescription;
        private set => Notifier.SetProperty(ref _healthDescription, value);
    }

    private void OnHealthChanged()
    {
        var info = Health;
        if (info == null) {
            HealthDescription = "Unknown";
        }
        else if (!info.IsOk) {
            HealthDescription = "Problem";
        }
        else {
            HealthDescription = "OK";
        }
    }
}
