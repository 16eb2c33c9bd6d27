/*
 * Drives the dialog that edits one command's keyboard shortcut. Setting Command loads that
 * command's current hotkey into Hotkey. Every change to Hotkey reruns the conflict check and
 * refreshes the gesture text and the IsOverridden and IsSet flags. The check reads AllCommands
 * only at that moment, so AllCommands must be set before Command or Hotkey. Clear and Reset
 * replace Hotkey with a none hotkey or with a clone of the command's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;
using OblaRo.Devices;
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using Autofac;
using OblaRo.Commands;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditHotkeyViewModel))]
public class EditHotkeyViewModel :
	DialogViewModelBase,
	IEditHotkeyViewModel
{
	private readonly Func<IHotkey> _noneFactory;
	private IHotkey? _hotkey;
	private ICommand? _command;
	private bool _hasConflict;
	private string? _conflicts;

	// ---------------------------------------------------------

	public EditHotkeyViewModel(
			Func<IHotkey> noneFactory,
			IViewModelContext viewModelContext)
			: base(viewModelContext)
	{
		DisplayName = "Edit Keyboard Shortcut";

		_noneFactory = noneFactory;
	}

	// ---------------------------------------------------------

	public void Clear()
	{
		try
		{
			// A factory-made none hotkey is used instead of null, so IsSet turns false while
			// Hotkey still holds an object.
			Hotkey = _noneFactory();
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Command_Hotkey);
		}
	}

	public void Reset()
	{
		try
		{
			// When no Command is set, Hotkey becomes null.
			Hotkey = Command?.DefaultHotkey.Clone();
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Command_Hotkey);
		}
	}

	protected void OnHotkeyChanged()
	{
		var allCommands = this.AllCommands;

		// This test is true both for a null Hotkey and for a none hotkey, and neither counts as a
		// conflict.
		if (Hotkey?.IsNone != false ||
			allCommands == null ||
			allCommands.Count == 0)
		{
			HasConflict = false;
			Conflicts = string.Empty;
			return;
		}

		// A conflict is any other command whose hotkey in AllCommands is equivalent to this one;
		// the edited command is excluded by reference. If two other commands match, Conflicts
		// holds their display names joined with a comma and a space.
		var dupes =
			(from c in allCommands
			 where
			 c.Key != Command && 
			 c.Value.IsEquivalent(Hotkey) select c)
			.ToList();

		HasConflict = dupes.Any();

		if (HasConflict)
			Conflicts = string.Join(", ", dupes.Select(c => c.Key.DisplayName));
	}

	// ---------------------------------------------------------

	public IHotkey? Hotkey
	{
		get => _hotkey;
		set
		{
			if (!Notifier.SetProperty(ref _hotkey, value))
				return;

			OnHotkeyChanged();

			OnPropertyChanged(nameof(HotkeyGestureText));
			OnPropertyChanged(nameof(IsOverridden));
			OnPropertyChanged(nameof(IsSet));
		}
	}

	public string HotkeyGestureText
	{
		get => Hotkey?.DisplayName ?? "";
		set { }
	}

	public string CommandName
	{
		get => Command?.DisplayName ?? "";
		set { }
	}

	public ICommand? Command
	{
		get => _command;
		set
		{
			if (!Notifier.SetProperty(ref _command, value))
				return;
			Hotkey = _command?.Hotkey;
			OnPropertyChanged(nameof(CommandName));
		}
	}

	public IReadOnlyDictionary<ICommand, IHotkey>? AllCommands { get; set; }

	public bool HasConflict
	{
		get => _hasConflict;
		set => Notifier.SetProperty(ref _hasConflict, value);
	}

	public string? Conflicts
	{
		get => _conflicts;
		set => Notifier.SetProperty(ref _conflicts, value);
	}

	/// <summary>
	/// With no Command, the null-conditional gives null, which is not equal to false, so the result
	/// is false.
	/// </summary>
	public bool IsOverridden =>
		Command?.DefaultHotkey.IsEquivalent(Hotkey) == false;

	public bool IsSet => Hotkey?.IsNone == false;
}
