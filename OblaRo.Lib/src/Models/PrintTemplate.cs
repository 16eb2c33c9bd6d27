using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Models;

/// <summary>
/// How media are laid out on printed pages: a grid of cells in one orientation, with an optional
/// border, and label fields printed with each cell.
/// </summary>
public class PrintTemplate : SerializableObject<PrintTemplate>
{
    private Stroke? _border;
    private Size _gap;
    private PageOrientation _orientation;
    private int _columnCount = 1;
    private int _rowCount = 1;
    private Thickness _margin;
    private string? _name;
    private bool _canEditFields;
    private bool _scaleToFit;

    public PrintTemplate() : base(DataObjectType.Settings) { }

    /// <summary>
    /// Gets the template of one full page.
    /// </summary>
    public static PrintTemplate Default => Defaults[0];

    /// <summary>
    /// Gets the templates offered to the user: one, two, four and six media a page.
    /// </summary>
    public static IReadOnlyArray<PrintTemplate> Defaults { get; } = ReadOnlyArray.Create(
        new PrintTemplate { Name = "Full Page", ScaleToFit = true },
        new PrintTemplate { Name = "2 Per Page", Orientation = PageOrientation.Landscape, ColumnCount = 2, Gap = new Size(24), ScaleToFit = true },
        new PrintTemplate { Name = "4 Per Page", ColumnCount = 2, RowCount = 2, Gap = new Size(24), ScaleToFit = true },
        new PrintTemplate { Name = "6 Per Page", ColumnCount = 2, RowCount = 3, Gap = new Size(24), ScaleToFit = true });

    public ObservableList<LabelField> Fields { get; } = new();

    public Stroke? Border
    {
        get => _border;
        set => Notifier.SetProperty(ref _border, value);
    }

    /// <summary>
    /// Gets or sets the space between cells.
    /// </summary>
    public Size Gap
    {
        get => _gap;
        set => Notifier.SetProperty(ref _gap, value);
    }

    public PageOrientation Orientation
    {
        get => _orientation;
        set => Notifier.SetProperty(ref _orientation, value);
    }

    public int ColumnCount
    {
        get => _columnCount;
        set => Notifier.SetProperty(ref _columnCount, value);
    }

    public int RowCount
    {
        get => _rowCount;
        set => Notifier.SetProperty(ref _rowCount, value);
    }

    public Thickness Margin
    {
        get => _margin;
        set => Notifier.SetProperty(ref _margin, value);
    }

    public string? Name
    {
        get => _name;
        set => Notifier.SetProperty(ref _name, value);
    }

    public bool CanEditFields
    {
        get => _canEditFields;
        set => Notifier.SetProperty(ref _canEditFields, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether media are scaled to fit their cells, inside the
    /// page margins.
    /// </summary>
    public bool ScaleToFit
    {
        get => _scaleToFit;
        set => Notifier.SetProperty(ref _scaleToFit, value);
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<PrintTemplate>()
            .Add("Border", r => r.Border, (r, v) => r.Border = v)
            .Add("Gap", r => r.Gap, (r, v) => r.Gap = v)
            .Add("Orientation", r => r.Orientation, (r, v) => r.Orientation = v)
            .Add("ColumnCount", r => r.ColumnCount, (r, v) => r.ColumnCount = v)
            .Add("RowCount", r => r.RowCount, (r, v) => r.RowCount = v)
            .Add("Margin", r => r.Margin, (r, v) => r.Margin = v)
            .Add("Name", r => r.Name, (r, v) => r.Name = v)
            .Add("CanEditFields", r => r.CanEditFields, (r, v) => r.CanEditFields = v)
            .Add("ScaleToFit", r => r.ScaleToFit, (r, v) => r.ScaleToFit = v)
            .AddListField("Fields", r => r.Fields);
    }
}
