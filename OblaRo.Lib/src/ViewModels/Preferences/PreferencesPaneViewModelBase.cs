/*
 * Base class for the preferences panes. Subclasses must implement Reload; by default a pane is
 * never dirty, always valid and saves nothing. ViewModelContext is re-exposed with the preferences
 * type by casting the base context, which works because the constructor only accepts an
 * IPreferencesViewModelContext. GetDefaults forwards to that context.
 */
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

public abstract class PreferencesPaneViewModelBase : ViewModelBase, IPreferencesPaneViewModel
{
    private bool _showAdvancedSettings;

    public abstract Task Reload(bool reloadCaseSettings);

    public new IPreferencesViewModelContext ViewModelContext => (IPreferencesViewModelContext)base.ViewModelContext;

    protected PreferencesPaneViewModelBase(IPreferencesViewModelContext viewModelContext) : base(viewModelContext)
    {
    }

    /// <summary>
    /// Falls back to the base text when DisplayName is null.
    /// </summary>
    public override string ToString()
    {
        return DisplayName ?? base.ToString()!;
    }

    public new bool IsVisible
    {
        get => base.IsVisible;
        set => base.IsVisible = value;
    }

    public virtual Task<bool> IsDirty()
    {
        return Task.FromResult(false);
    }

    public virtual bool Validate()
    {
        return true;
    }

    public virtual Task SaveChanges()
    {
        return Task.CompletedTask;
    }

    protected async Task<IAppSettings> GetDefaults()
    {
        return await ViewModelContext.GetDefaults();
    }

    public bool ShowAdvancedSettings
    {
        get => _showAdvancedSettings;
        set => Notifier.SetProperty(ref _showAdvancedSettings, value);
    }
}
