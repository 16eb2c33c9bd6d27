using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// The list of third-party software, as read from the application's assets.
/// </summary>
public class ThirdPartySoftwares : SerializableObject<ThirdPartySoftwares>
{
    public ThirdPartySoftwares() : base(DataObjectType.Unknown)
    {
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<ThirdPartySoftwares>()
            .AddListField(nameof(Software), r => r.Software);
    }

    public List<ThirdPartySoftware> Software { get; set; } = new();
}
