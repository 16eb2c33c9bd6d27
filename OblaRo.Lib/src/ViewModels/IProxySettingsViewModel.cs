using OblaRo.Settings;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model to edit proxy settings.
/// </summary>
public interface IProxySettingsViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets the settings to update with the proxy parameters.
	/// </summary>
	ProxySettings Settings { get; }
}
