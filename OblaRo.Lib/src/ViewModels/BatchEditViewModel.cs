/*
 * Applies one edit mode to one field across a set of items: add text, find and replace, numbered
 * format, or clear. Each option setter rebuilds ExampleText from the first three items through the
 * same EditValue used on commit, so the preview shows what will be written. On Yes, base case
 * validation runs first. When the field is ID, ValidateIds then computes every new ID and rejects
 * bad formats, duplicates among the new IDs, and IDs already held by media that are not being
 * edited. OnYesResult then writes each value on the main UI thread. Format mode carries a counter
 * by ref through EditValue, and each pass starts the counter at FormatBeginNumber.
 */
using System.Text.RegularExpressions;

using Humanizer;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IBatchEditViewModel))]
public class BatchEditViewModel : CaseScopedDialogViewModel, IBatchEditViewModel
{
    /// <summary>
    /// Reads and writes the edited value on each item. Its Name decides both ID mode and the dialog
    /// title.
    /// </summary>
    private IValueProvider<string> _field;
    private Option<BatchEditMode> _selectedEditMode;
    private string _exampleText;
    private bool _suppressIDValidation;

    private string _addTextBefore;
    private string _addTextAfter;
    private string _replaceTextFind;
    private string _replaceTextReplacement;
    private string _formatText;
    private int _formatBeginNumber;
    private bool _isReplaceCaseSensitive;
    private bool _onlyReplaceFirstInstance;

    public BatchEditViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        // The array order is the order shown, and index 0 (Add Text) becomes the default mode.
        EditModes = new Option<BatchEditMode>[]
        {
            Option.Create("Add Text", BatchEditMode.AddText),
            Option.Create("Replace Text", BatchEditMode.ReplaceText),
            Option.Create("Format", BatchEditMode.Format),
            Option.Create("Clear All", BatchEditMode.ClearAll)
        }
        .AsReadOnlyArray();

        // Assigning through the property runs RefreshExample and raises the mode flag
        // notifications.
        SelectedEditMode = EditModes[0];
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // Numbering restarts at 1 every time the view appears. RefreshExample is also called
        // directly, because the setter returns early without refreshing when the value is already
        // 1.
        FormatBeginNumber = 1;
        RefreshExample();
    }

    protected override async Task<bool> ValidateYesResult()
    {
        // standard case validation first
        if (!await base.ValidateYesResult())
        {
            return false;
        }

        // sometimes suppressed (ie. during Set ID)
        if (!SuppressIDValidation)
        {
            // further validation for item IDs!!
            if (IsFieldId && !await ValidateIds())
            {
                return false;
            }
        }

        return true;
    }

    protected async Task<bool> ValidateIds()
    {
        // Only items that are IL1Media are checked here, though OnYesResult edits every item. A
        // null Items list gives null here, and the method passes.
        var itemIds = Items?.OfType<IL1Media>()?.ToReadOnly();

        if (!IsFieldId || itemIds == null)
        {
            // not id/source id, or none, so good to go
            return true;
        }

        Dictionary<DatabaseId, MediaId> editedIds = new();

        // The counter starts where OnYesResult starts, so the IDs checked match the IDs written.
        // Example: FormatText "B" with a start of 5 over three items gives B5, B6 and B7.
        int updateNumber = FormatBeginNumber;
        foreach (var item in itemIds)
        {
            var newId = EditValue(Field?.GetValue(item)?.ToString(), ref updateNumber);
            // Dictionary.Add throws ArgumentException if two items share a DatabaseId.
            editedIds.Add(item.DatabaseId, new MediaId(newId));
        }

        // invalid ID format?

        List<string> validations = new();

        foreach (var kvp in editedIds)
        {
            if (kvp.Key.Is<Deposition>())
            {
                // special case, layer0 "editable" media
                // is, was and always will be a system
                // deposition, which requires different
                // rules for the ID recognition
                continue;
            }

            if (!BarcodeHelper.IsValidId(kvp.Value.ToString()))
            {
                validations.Add(kvp.Value.ToString());
                continue;
            }
        }

        // Any ID that fails BarcodeHelper.IsValidId blocks the whole edit and is listed in the
        // warning.
        if (validations.Count > 0)
        {
            var validationIds = validations.Join(Str.Nl, 5);

            var messageBox = NavigationService.CreateMessageDialog();
            messageBox.Title = "Invalid IDs";
            messageBox.Message = $"The following IDs aren't valid and can't be set:" + Str.Nl2 + validationIds;
            messageBox.Icon = MessageBoxIcon.Warning;
            await messageBox.ShowDialog();
            return false;
        }

        // check for uniqueness amongst existing items
        var databaseIdsBeingEdited = editedIds.Keys.ToReadOnly();
        var idsBeingEdited = editedIds.Values.ToReadOnly();

        // 1. first see if their are any duplicate values in idsBeingEdited

        var distinctIdsBeingEdited = idsBeingEdited.Select(m => m.ToString()).Distinct(IdComparer.Default).Count();

        if (idsBeingEdited.Count != distinctIdsBeingEdited)
        {
            var messageBox = NavigationService.CreateMessageDialog();
            messageBox.Title = "ID Conflict";
            messageBox.Message = $"There are conflicting IDs which can't be assigned." + Str.Nl2
            + "All IDs must be unique.";
            messageBox.Icon = MessageBoxIcon.Warning;
            await messageBox.ShowDialog();
            return false;
        }

        // 2. now see if any of the other edited IDs are already assigned to other items
        //    which are not being edited, which would result in duplicates in the Case

        bool hasDbConflict = false;

        var repo = CaseContext.Repository;
        using (var read = await repo.OpenRead())
        {
            // Finds every existing medium that already holds any of the new IDs.
            var existingIds = await read.FindByMediaId(idsBeingEdited);

            var existingIdsNotBeingEdited = existingIds.ToList();
            // Matches that belong to items being edited are dropped, since those items are taking
            // new IDs. Example: an item that keeps ID A1 finds itself and causes no conflict. Any
            // match left is another medium, and it blocks the edit.
            foreach (var existing in existingIds)
            {
                var existingDbId = existing.DatabaseId;
                var existingMediaType = existing.MediaType;
                if (databaseIdsBeingEdited.Contains(existingDbId))
                {
                    existingIdsNotBeingEdited.Remove(existing);
                }
            }

            if (existingIdsNotBeingEdited
                .Count > 0)
            {
                hasDbConflict = true;
            }
        }

        if (hasDbConflict)
        {
            var messageBox = NavigationService.CreateMessageDialog();
            messageBox.Title = "ID Conflict";
            messageBox.Message = $"One or more IDs are already assigned to other media." + Str.Nl2
                + "All IDs must be unique.";
            messageBox.Icon = MessageBoxIcon.Warning;
            await messageBox.ShowDialog();
            return false;
        }

        return true;
    }

    protected override async Task OnYesResult()
    {
        // A fresh counter from the same start as validation and the preview keeps the written
        // numbers identical to the checked ones.
        int updateNumber = FormatBeginNumber;
        var itemsNullable = Items;
        if (itemsNullable != null)
        {
            // element must update on the main UI thread.
            await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
            {
                if (itemsNullable != null)
                {
                    foreach (var t in itemsNullable)
                    {
                        var value = EditValue(Field?.GetValue(t)?.ToString(), ref updateNumber);
                        Field?.SetValue(t, value);
                    }
                }
            });
        }

        // fall back to base actions
        await base.OnYesResult();
    }

    private void RefreshExample()
    {
        var items = Items;

        // With no items, ExampleText keeps its previous value.
        if (items == null || items.Count == 0)
        {
            return;
        }

        int updateNumber = FormatBeginNumber;
        // The preview uses its own counter, so it never advances the numbering used on commit.
        var exampleItems = items.Take(3).ToArray();
        string exampleText = string.Empty;
        try
        {
            // Blank results are filtered out, so Clear All produces an empty example rather than
            // commas.
            exampleText = string.Join(", ", exampleItems.Select(t => EditValue(Field?.GetValue(t)?.ToString(), ref updateNumber)).Where(t => !string.IsNullOrWhiteSpace(t)));
        }
        catch (ArgumentException)
        {
            // A find text that is not a valid pattern gives no example.
        }
        // The ellipsis is added only when more than three items exist and there is a non-blank
        // example.
        if (Items?.Count > 3 && !string.IsNullOrWhiteSpace(exampleText))
        {
            exampleText += "...";
        }

        ExampleText = exampleText;
    }

    private string EditValue(string value, ref int number)
    {
        // Null is treated as empty, so concatenation and the regex work on every item.
        if (value == null)
        {
            value = string.Empty;
        }

        switch (SelectedEditMode?.Value)
        {
            case BatchEditMode.AddText:
                return AddTextBefore + value + AddTextAfter;
            case BatchEditMode.ReplaceText:
                // An empty find text breaks out of the switch and returns the value unchanged.
                if (!string.IsNullOrEmpty(ReplaceTextFind))
                {
                    var regexOptions = IsReplaceCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                    var comparison = IsReplaceCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    // The first-instance path uses plain ordinal matching, ignoring case unless
                    // IsReplaceCaseSensitive; other cases use the find text as a regex pattern.
                    if (OnlyReplaceFirstInstance && value.IndexOf(ReplaceTextFind, comparison) >= 0 && ReplaceTextFind.Length > 0)
                    {
                        var valueLength = value.Length;
                        var index = value.IndexOf(ReplaceTextFind, comparison);
                        var findLength = ReplaceTextFind.Length;
                        var prefixPart = value.Substring(0, index);
                        // Example: value abcabc, find BC, not case-sensitive, replacement X. The
                        // index is 1, the prefix is a and the suffix starts at 3 (abc), so the
                        // result is aXabc.
                        var suffixPart = value.Substring(index + findLength); // offset!!!

                        return prefixPart + ReplaceTextReplacement + suffixPart;
                    }
                    else
                    {
                        // Replaces every match. The find text is a regex pattern, so an invalid
                        // pattern throws ArgumentException, which RefreshExample catches and
                        // OnYesResult does not.
                        return Regex.Replace(value, ReplaceTextFind, ReplaceTextReplacement ?? string.Empty, regexOptions);
                    }
                }
                break;
            case BatchEditMode.Format:
                // The original value is ignored. Example: FormatText Item- with number 3 gives
                // Item-3 and leaves the counter at 4. A null FormatText gives just 3.
                value = FormatText + number.ToString();
                number = number + 1;
                return value;
            case BatchEditMode.ClearAll:
                return string.Empty;
        }

        return value;
    }

    /// <summary>
    /// ID mode applies only to a field named ID, in any letter case.
    /// </summary>
    private bool IsFieldId => Field?.Name?.Equals("ID", StringComparison.OrdinalIgnoreCase) ?? false;

    public string ExampleText
    {
        get => _exampleText;
        set => Notifier.SetProperty(ref _exampleText, value);
    }

    public Option<BatchEditMode> SelectedEditMode
    {
        get => _selectedEditMode;
        set
        {
            if (!Notifier.SetProperty(ref _selectedEditMode, value, out var oldvalue))
            {
                return;
            }
            // Every option setter follows this pattern: return early when nothing changed,
            // otherwise rebuild the preview, then notify.
            RefreshExample();
            OnPropertyChanged(nameof(IsModeAddText));
            OnPropertyChanged(nameof(IsModeReplaceText));
            OnPropertyChanged(nameof(IsClearAll));
            OnPropertyChanged(nameof(IsModeFormat));
            OnPropertyChanged(nameof(SelectedEditMode));
        }
    }

    public bool IsModeAddText => SelectedEditMode?.Value == BatchEditMode.AddText;
    public bool IsModeReplaceText => SelectedEditMode?.Value == BatchEditMode.ReplaceText;
    public bool IsClearAll => SelectedEditMode?.Value == BatchEditMode.ClearAll;
    public bool IsModeFormat => SelectedEditMode?.Value == BatchEditMode.Format;

    public string AddTextBefore
    {
        get => _addTextBefore;
        set
        {
            if (!Notifier.SetProperty(ref _addTextBefore, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(AddTextBefore));
        }
    }

    public string AddTextAfter
    {
        get => _addTextAfter;
        set
        {
            if (!Notifier.SetProperty(ref _addTextAfter, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(AddTextAfter));
        }
    }

    public string ReplaceTextFind
    {
        get => _replaceTextFind;
        set
        {
            if (!Notifier.SetProperty(ref _replaceTextFind, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(ReplaceTextFind));
        }
    }

    public string ReplaceTextReplacement
    {
        get => _replaceTextReplacement;
        set
        {
            if (!Notifier.SetProperty(ref _replaceTextReplacement, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(ReplaceTextReplacement));
        }
    }

    public bool IsReplaceCaseSensitive
    {
        get => _isReplaceCaseSensitive;
        set
        {
            if (!Notifier.SetProperty(ref _isReplaceCaseSensitive, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(IsReplaceCaseSensitive));
        }
    }

    public bool OnlyReplaceFirstInstance
    {
        get => _onlyReplaceFirstInstance;
        set
        {
            if (!Notifier.SetProperty(ref _onlyReplaceFirstInstance, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(OnlyReplaceFirstInstance));
        }
    }

    public int FormatBeginNumber
    {
        get => _formatBeginNumber;
        set
        {
            if (!Notifier.SetProperty(ref _formatBeginNumber, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(FormatBeginNumber));
        }
    }

    public string FormatText
    {
        get => _formatText;
        set
        {
            if (!Notifier.SetProperty(ref _formatText, value, out var oldvalue))
            {
                return;
            }
            RefreshExample();
            OnPropertyChanged(nameof(FormatText));
        }
    }

    public bool SuppressIDValidation
    {
        get => _suppressIDValidation;
        set => Notifier.SetProperty(ref _suppressIDValidation, value);
    }

    /// <summary>
    /// Setting Items raises no notification and does not refresh the preview. The preview catches
    /// up on the next option change or when the view appears.
    /// </summary>
    public IReadOnlyArray<object> Items { get; set; }
    public IReadOnlyArray<Option<BatchEditMode>> EditModes { get; }
    public IValueProvider<string> Field
    {
        get => _field;
        set
        {
            if (!Notifier.SetProperty(ref _field, value, out var oldvalue))
            {
                return;
            }

            if (IsFieldId)
            {
                DisplayName = "Edit IDs";
            }
            else
            {
                // The name is pluralized without a count, then title-cased. Example: a field named
                // Note gives "Edit Notes".
                DisplayName = $"Edit {value?.Name?.ToQuantity(2, ShowQuantityAs.None).Humanize().Titleize()}";
            }

            OnPropertyChanged(nameof(Field));
        }
    }
}
