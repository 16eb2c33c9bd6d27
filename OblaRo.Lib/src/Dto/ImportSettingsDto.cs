/*
 * Converts import settings to and from XML: the delimiter, a custom delimiter, the list of
 * delimiter choices, and a set of boolean flags. CopyTo handles the delimiter first and the list
 * of choices after it, then copies each flag only when its value is present.
 */
using System.Xml.Serialization;

using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType(nameof(ImportSettings))]
public class ImportSettingsDto : DataTransferObject<ImportSettings>
{
    public ImportSettingsDto() { }

    public ImportSettingsDto(ImportSettings s)
    {
        // Null entries are dropped before wrapping, so the saved option list never contains null
        // items.
        DelimiterOptions = s.DelimiterOptions.WhereNotNull().SelectToArray(o => OptionDto.Create(o));
        // The delimiter strings go through Dto.Create and become StringDto wrappers. The booleans
        // use the inherited Create and become ValueDto.
        Delimiter = Dto.Create(s.Delimiter);
        CustomDelimiter = Dto.Create(s.CustomDelimiter);
        CreateBackupWhenUpdating = Create(s.CreateBackupWhenUpdating);
        UpdateExistingRecords = Create(s.UpdateExistingRecords);
        AssignBatesNumbersToEnd = Create(s.AssignBatesNumbersToEnd);
        SkipExistingBatesNumbers = Create(s.SkipExistingBatesNumbers);
        WarnOnDuplicateBatesNumbers = Create(s.WarnOnDuplicateBatesNumbers);
        IncludePreferencesInSettings = Create(s.IncludePreferencesInSettings);
        IncludeCaseHighlightersInSettings = Create(s.IncludeCaseHighlightersInSettings);
        IncludeCasePathsInSettings = Create(s.IncludeCasePathsInSettings);
    }

    public override void CopyTo(ImportSettings destination, bool deepCopy = false)
    {
        // The delimiter and custom delimiter are copied before the option list. The option call
        // below receives a setter for destination.Delimiter, so any value it writes comes after,
        // and overrides, the plain copy here.
        if (Delimiter.TryGetValue(out var delimiter))
        {
            destination.Delimiter = delimiter;
        }
        if (CustomDelimiter.TryGetValue(out var customDelimiter))
        {
            destination.CustomDelimiter = customDelimiter;
        }
        // TryCreateEach gets two extra arguments: a setter that writes a string into
        // destination.Delimiter, and a predicate that compares an option with this DTO's
        // Delimiter. The option list is replaced only when the call reports success.
        if (OptionDto.TryCreateEach(DelimiterOptions, out var delimiterOptions, v => destination.Delimiter = v, v => v == Delimiter))
        {
            destination.DelimiterOptions.SetItems(delimiterOptions);
        }
        // From here on, each flag is independent. A flag without a value leaves the destination's
        // current setting.
        if (CreateBackupWhenUpdating.TryGetValue(out var createBackupWhenUpdating))
        {
            destination.CreateBackupWhenUpdating = createBackupWhenUpdating;
        }
        if (UpdateExistingRecords.TryGetValue(out var updateExistingRecords))
        {
            destination.UpdateExistingRecords = updateExistingRecords;
        }
        if (AssignBatesNumbersToEnd.TryGetValue(out var assignBatesNumbersToEnd))
        {
            destination.AssignBatesNumbersToEnd = assignBatesNumbersToEnd;
        }
        if (SkipExistingBatesNumbers.TryGetValue(out var skipExistingBatesNumbers))
        {
            destination.SkipExistingBatesNumbers = skipExistingBatesNumbers;
        }
        if (WarnOnDuplicateBatesNumbers.TryGetValue(out var warnOnDuplicateBatesNumbers))
        {
            destination.WarnOnDuplicateBatesNumbers = warnOnDuplicateBatesNumbers;
        }
        if (IncludePreferencesInSettings.TryGetValue(out var includePreferencesInSettings))
        {
            destination.IncludePreferencesInSettings = includePreferencesInSettings;
        }
        if (IncludeCaseHighlightersInSettings.TryGetValue(out var includeCaseHighlightersInSettings))
        {
            destination.IncludeCaseHighlightersInSettings = includeCaseHighlightersInSettings;
        }
        if (IncludeCasePathsInSettings.TryGetValue(out var includeCasePathsInSettings))
        {
            destination.IncludeCasePathsInSettings = includeCasePathsInSettings;
        }
    }

    /// <summary>
    /// These are nullable class wrappers, unlike the ValueDto flags, so an absent element can leave
    /// them null.
    /// </summary>
    public StringDto? Delimiter { get; set; }
    public StringDto? CustomDelimiter { get; set; }
    [XmlArrayItem("Delimiter")]
    public OptionDto<string>[]? DelimiterOptions { get; set; }
    public ValueDto<bool> CreateBackupWhenUpdating { get; set; }
    public ValueDto<bool> UpdateExistingRecords { get; set; }
    public ValueDto<bool> AssignBatesNumbersToEnd { get; set; }
    public ValueDto<bool> SkipExistingBatesNumbers { get; set; }
    public ValueDto<bool> WarnOnDuplicateBatesNumbers { get; set; }
    public ValueDto<bool> IncludePreferencesInSettings { get; set; }
    public ValueDto<bool> IncludeCaseHighlightersInSettings { get; set; }
    public ValueDto<bool> IncludeCasePathsInSettings { get; set; }
}
