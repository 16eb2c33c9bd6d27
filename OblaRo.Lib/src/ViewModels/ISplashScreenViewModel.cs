namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a window-providing model that displays a splash screen for the user.
/// </summary>
public interface ISplashScreenViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Opens the given file path.
	/// </summary>
	Task OpenCase(string path);
}
