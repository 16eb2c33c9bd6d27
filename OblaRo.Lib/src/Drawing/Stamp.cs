using OblaRo.Data;

namespace OblaRo.Drawing;

/// <summary>
/// A shape drawn by a stamp annotation: SVG path data, and the brush that fills it.
/// </summary>
public class Stamp : SerializableObject<Stamp>
{
    private string? _data;
    private Brush? _fill;

    public Stamp() : base(DataObjectType.Shape) { }

    public Stamp(string data, Brush? fill = null) : this()
    {
        _data = data;
        _fill = fill;
    }

    /// <summary>
    /// Gets or sets the SVG path data of the shape.
    /// </summary>
    public string? Data
    {
        get => _data;
        set => Notifier.SetProperty(ref _data, value);
    }

    /// <summary>
    /// Gets or sets the fill; null leaves the fill to the annotation's style.
    /// </summary>
    public Brush? Fill
    {
        get => _fill;
        set => Notifier.SetProperty(ref _fill, value);
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<Stamp>()
            .Add("Data", r => r.Data, (r, v) => r.Data = v)
            .Add("Fill", r => r.Fill, (r, v) => r.Fill = v);
    }
}
