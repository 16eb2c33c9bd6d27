/*
 * Drives the dialog that renames one display and resets display names to their defaults. Setting
 * Display copies its current name into the editable Name, which then recomputes IsDefaultName. The
 * display itself is renamed only in OnYesResult, after ValidateYesResult has rejected a blank
 * name. ResetAllToDefault instead renames every presentation display directly once the user
 * confirms.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using OblaRo.Devices;
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using Autofac;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditDisplayViewModel))]
public class EditDisplayViewModel :
	DialogViewModelBase,
	IEditDisplayViewModel
{
	private bool _isDefaultName;
	private IDisplay? _display;
	private string _name = string.Empty;

	// ---------------------------------------------------------

	public EditDisplayViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Rename Display";
	}

	// ---------------------------------------------------------

	public void ResetToDefault()
	{
		// Failures are logged under the display-setup aspect instead of being thrown to the
		// caller.
		try
		{
			Name = Display?.DefaultName ?? string.Empty;
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Presentation_DisplaySetup);   
		}
	}

	public async Task ResetAllToDefault()
	{
		try
		{
			var messageBox = NavigationService.CreateMessageDialog();
			messageBox.Configure(
				"This will revert all displays to their default names." +
				Str.Nl2 +
				"Do you want to continue?",
				"Reset All",
				"Yes, Reset All",
				"Cancel");

			messageBox.Icon = MessageBoxIcon.Question;
			messageBox.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;

			// Any answer other than Yes leaves all names unchanged.
			if (await messageBox.ShowDialog() != DialogResult.Yes)
				return;

			// The dialog's own Name is reset first, so the edit field matches the renamed
			// displays.
			ResetToDefault();

			foreach (var presDisplayViewModel in NavigationService.Presentation.Displays)
			{
				var display = presDisplayViewModel.TargetDisplay;
				// Presentation displays that have no target display are skipped.
				if (display != null)
					display.Name = presDisplayViewModel.TargetDisplay!.DefaultName;
			}

			TryClose(DialogResult.Yes).HandleFaulted();
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Presentation_DisplaySetup);
		}
	}

	protected override async Task<bool> ValidateYesResult()
	{
		if (string.IsNullOrWhiteSpace(Name))
		{
			await NavigationService.ShowWarningDialog(
				"Please enter a name for this display.", "Error");
			return false;
		}

		return await base.ValidateYesResult();
	}

	protected override Task OnYesResult()
	{
		if( Display != null )
			Display.Name = Name;
		return base.OnYesResult();
	}

	// ---------------------------------------------------------

	public IDisplay? Display
	{
		get => _display;
		set
		{
			// The Name copy and the change notification happen only when SetProperty reports that
			// the value actually changed.
			if (!Notifier.SetProperty(ref _display, value, out _, true))
				return;

			Name = value?.Name ?? string.Empty;

			OnPropertyChanged(nameof(Display));
		}
	}

	public bool IsDefaultName
	{
		get => _isDefaultName;
		set
		{
			if (!Notifier.SetProperty(ref _isDefaultName, value, out _, true))
				return;
			OnPropertyChanged(nameof(IsDefaultName));
		}
	}

	public string Name
	{
		get => _name;
		set
		{
			if (!Notifier.SetProperty(ref _name, value, out _, true))
				return;

			// IsDefaultName becomes true both after ResetToDefault and when the default name is
			// typed by hand. With no Display, the name is compared with null, so the flag is
			// false.
			IsDefaultName = value == Display?.DefaultName;

			OnPropertyChanged(nameof(Name));
		}
	}
}
