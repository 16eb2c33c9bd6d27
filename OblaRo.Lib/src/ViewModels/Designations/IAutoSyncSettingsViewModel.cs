/*
 * View model that takes and returns forced-aligner settings through a set and get method pair
 * rather than through a property.
 */
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations;

public interface IAutoSyncSettingsViewModel : IViewModel
{
    void SetSettings(ForcedAlignerSettings settings);

    ForcedAlignerSettings GetSettings();
}
