using System;
using OblaRo.Collections;

namespace OblaRo.Settings;

/// <summary>
/// Import settings: the delimiter of imported text files, how existing records and Bates numbers
/// are treated, and which sections go into exported settings.
/// </summary>
public class ImportSettings : Settings<ImportSettings>
{
	private string _delimiter;
	private string? _customDelimiter;
	private bool _createBackupWhenUpdating;
	private bool _updateExistingRecords;
	private bool _assignBatesNumbersToEnd;
	private bool _skipExistingBatesNumbers;
	private bool _warnOnDuplicateBatesNumbers;
	private bool _includePreferencesInSettings;
	private bool _includeCaseHighlightersInSettings;
	private bool _includeCasePathsInSettings;

	/// <summary>
	/// Initializes a default instance of <see cref="ImportSettings"/>.
	/// </summary>
	public ImportSettings()
	{
		SetDefaults();
	}

	/// <summary>
	/// Sets default values.
	/// </summary>
	public sealed override void SetDefaults()
	{
		// As for exports, each option's setter and matcher capture this instance, so selecting an
		// option writes to this object's Delimiter.
		DelimiterOptions.SetItems(new Option<string>[]
		{
			Option.Create("Tab", "\t",
				v => Delimiter = v, v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Pipe", "|",
				v => Delimiter = v, v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Comma", ",",
				v => Delimiter = v, v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create<string?>("Custom", null,
				v => Delimiter = v, v => (Delimiter is null))
		}.AsReadOnlyArray());

		Delimiter = "\t";
		CustomDelimiter = ",";

		// Imports add new records and leave existing ones alone unless asked; when they update,
		// a backup is made first.
		UpdateExistingRecords = false;
		CreateBackupWhenUpdating = true;

		AssignBatesNumbersToEnd = false;
		SkipExistingBatesNumbers = false;
		WarnOnDuplicateBatesNumbers = true;

		IncludePreferencesInSettings = true;
		IncludeCaseHighlightersInSettings = true;
		IncludeCasePathsInSettings = true;
	}

	/// <inheritdoc/>
	public override void CopyTo(ImportSettings destination, bool deepCopy = false)
	{
		destination.CustomDelimiter = CustomDelimiter;
		destination.Delimiter = Delimiter;
		destination.DelimiterOptions.SetItems(DelimiterOptions.ReadOnly);
		destination.CreateBackupWhenUpdating = CreateBackupWhenUpdating;
		destination.UpdateExistingRecords = UpdateExistingRecords;
		destination.AssignBatesNumbersToEnd = AssignBatesNumbersToEnd;
		destination.SkipExistingBatesNumbers = SkipExistingBatesNumbers;
		destination.WarnOnDuplicateBatesNumbers = WarnOnDuplicateBatesNumbers;
		destination.IncludePreferencesInSettings = IncludePreferencesInSettings;
		destination.IncludeCaseHighlightersInSettings = IncludeCaseHighlightersInSettings;
		destination.IncludeCasePathsInSettings = IncludeCasePathsInSettings;
	}

	/// <summary>
	/// Gets a list of delimiter options available to the user.
	/// </summary>
	public Options<string> DelimiterOptions { get; } = [];

	/// <summary>
	/// Gets/sets the delimiter of imported text files; null while the custom one is chosen.
	/// </summary>
	public string Delimiter
	{
		get => _delimiter;
		set => Notifier.SetProperty(ref _delimiter, value, nameof(Delimiter));
	}

	/// <summary>
	/// Gets/sets the custom delimiter to use for <see cref="Delimiter"/> if selected.
	/// </summary>
	public string? CustomDelimiter
	{
		get => _customDelimiter;
		set => Notifier.SetProperty(ref _customDelimiter, value, nameof(CustomDelimiter));
	}

	/// <summary>
	/// Gets/sets whether the case is backed up before an import updates existing records.
	/// </summary>
	public bool CreateBackupWhenUpdating
	{
		get => _createBackupWhenUpdating;
		set => Notifier.SetProperty(ref _createBackupWhenUpdating, value, nameof(CreateBackupWhenUpdating));
	}

	/// <summary>
	/// Gets/sets whether imported records update matching existing records instead of being added.
	/// </summary>
	public bool UpdateExistingRecords
	{
		get => _updateExistingRecords;
		set => Notifier.SetProperty(ref _updateExistingRecords, value, nameof(UpdateExistingRecords));
	}

	/// <summary>
	/// Gets/sets whether Bates numbering continues after the last imported number.
	/// </summary>
	public bool AssignBatesNumbersToEnd
	{
		get => _assignBatesNumbersToEnd;
		set => Notifier.SetProperty(ref _assignBatesNumbersToEnd, value, nameof(AssignBatesNumbersToEnd));
	}

	/// <summary>
	/// Gets/sets whether records that already have a Bates number keep it.
	/// </summary>
	public bool SkipExistingBatesNumbers
	{
		get => _skipExistingBatesNumbers;
		set => Notifier.SetProperty(ref _skipExistingBatesNumbers, value, nameof(SkipExistingBatesNumbers));
	}

	/// <summary>
	/// Gets/sets whether the user is warned when imported Bates numbers repeat.
	/// </summary>
	public bool WarnOnDuplicateBatesNumbers
	{
		get => _warnOnDuplicateBatesNumbers;
		set => Notifier.SetProperty(ref _warnOnDuplicateBatesNumbers, value, nameof(WarnOnDuplicateBatesNumbers));
	}

	/// <summary>
	/// Gets/sets whether exported settings include the preferences.
	/// </summary>
	public bool IncludePreferencesInSettings
	{
		get => _includePreferencesInSettings;
		set => Notifier.SetProperty(ref _includePreferencesInSettings, value, nameof(IncludePreferencesInSettings));
	}

	/// <summary>
	/// Gets/sets whether exported settings include the case's highlighters.
	/// </summary>
	public bool IncludeCaseHighlightersInSettings
	{
		get => _includeCaseHighlightersInSettings;
		set => Notifier.SetProperty(ref _includeCaseHighlightersInSettings, value, nameof(IncludeCaseHighlightersInSettings));
	}

	/// <summary>
	/// Gets/sets whether exported settings include the case's folder paths.
	/// </summary>
	public bool IncludeCasePathsInSettings
	{
		get => _includeCasePathsInSettings;
		set => Notifier.SetProperty(ref _includeCasePathsInSettings, value, nameof(IncludeCasePathsInSettings));
	}
}
