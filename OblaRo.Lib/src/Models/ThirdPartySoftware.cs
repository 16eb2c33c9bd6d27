using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// One piece of third-party software the application ships with, and its licence text.
/// </summary>
public class ThirdPartySoftware : SerializableObject<ThirdPartySoftware>
{
    public ThirdPartySoftware() : base(DataObjectType.Unknown)
    {
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<ThirdPartySoftware>()
            .Add<string?>(nameof(Name), r => r.Name, (r, v) => r.Name = v)
            .Add<string?>(nameof(License), r => r.License, (r, v) => r.License = v);
    }

    public string? Name { get; set; }

    public string? License { get; set; }
}
