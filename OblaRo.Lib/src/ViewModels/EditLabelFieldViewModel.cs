/*
 * Backs a dialog that edits a label field's text, position and font size. Each time the view is
 * about to appear, the bound Field's values are copied into Value and the two selections. A Yes
 * result writes them back onto the same field object.
 */
using OblaRo.Collections;
using OblaRo.Models;
namespace OblaRo.ViewModels;

/// <summary>
/// This view model represents the VM that backs the display of a user-editable label field dialog.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IEditLabelFieldViewModel) })]
public class EditLabelFieldViewModel : DialogViewModelBase, IEditLabelFieldViewModel
{
    #region private members

    private string _value = string.Empty;
    private LabelField? _field;
    private Option<LabelPosition>? _selectedPosition;
    private Option<float>? _selectedFontSize;

    #endregion

    #region public properties

    // ObservableList properties
    public Options<float> FontSizes { get; } = [];
    public Options<LabelPosition> Positions { get; } = [];

    #endregion

    #region constructor

    public EditLabelFieldViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Edit Label";

        Positions.SetItems(new Option<LabelPosition>[]
        {
            Option.Create("Top Left", LabelPosition.TopLeft, false),
            Option.Create("Top Center", LabelPosition.TopCenter, false),
            Option.Create("Top Right", LabelPosition.TopRight, false),
            Option.Create("Bottom Left", LabelPosition.BottomLeft, false),
            Option.Create("Bottom Center", LabelPosition.BottomCenter, false),
            Option.Create("Bottom Right", LabelPosition.BottomRight, false)
        }.AsReadOnlyArray());

        // These defaults stay in effect when no Field is loaded or when the field's values match
        // no option: Top Left here and Small (22) below.
        SelectedPosition = Positions[0];

        FontSizes.SetItems(new Option<float>[]
        {
            Option.Create("Large", 38f, false),
            Option.Create("Medium", 28f, false),
            Option.Create("Small", 22f, false),
            Option.Create("Tiny", 14f, false)
        }.AsReadOnlyArray());

        SelectedFontSize = FontSizes[2];
    }

    #endregion

    #region public methods

    public void HandleContentAdd(LabelContent content)
    {
        // Appends the bracketed content after a separating space. For example, "Name" becomes
        // "Name " followed by the bracketed text, while an empty or whitespace-only value gets no
        // space added.
        string value = Value;

        if (!string.IsNullOrWhiteSpace(value))
        {
            value += " ";
        }

        value += content.EncloseInBrackets();
        Value = value;
    }

    #endregion

    #region protected/private

    protected override async Task OnYesResult()
    {
        LabelField? field = Field;

        // With no Field there is nothing to write back, and base.OnYesResult is not called either.
        if (field == null)
            return;

        field.Value = Value;

        // A null selection leaves the field's position as it was.
        if (SelectedPosition?.Value is LabelPosition position)
        {
            field.Position = position;
        }

        if (SelectedFontSize?.Value is float fontSize)
        {
            field.TextStyle.Format.FontSize = fontSize;
        }

        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        LabelField? field = Field;

        if (field == null)
            return;

        // This reloads on every appearance, so edits made earlier and then cancelled are replaced
        // by the field's current values.
        Value = field.Value ?? string.Empty;

        Option<LabelPosition>? position = Positions.FirstOrDefault(p => p?.Value == field.Position);

        if (position != null)
        {
            SelectedPosition = position;
        }

        // Sizes match by exact float equality. A field at 30 matches no option and keeps the
        // previous selection, such as Small, so a later Yes writes 22 into it.
        Option<float>? fontSize = FontSizes.FirstOrDefault(s => s?.Value == field.TextStyle.Format.FontSize);

        if (fontSize != null)
        {
            SelectedFontSize = fontSize;
        }
    }

    #endregion

    #region bound properties

    public string Value
    {
        get => _value;
        set => Notifier.SetProperty(ref _value, value);
    }

    public Option<LabelPosition>? SelectedPosition
    {
        get => _selectedPosition;
        set => Notifier.SetProperty(ref _selectedPosition, value);
    }

    public Option<float>? SelectedFontSize
    {
        get => _selectedFontSize;
        set => Notifier.SetProperty(ref _selectedFontSize, value);
    }

    public LabelField? Field
    {
        get => _field;
        set => Notifier.SetProperty(ref _field, value);
    }

    #endregion
}
