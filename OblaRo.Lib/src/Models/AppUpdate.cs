/*
 * Describes one available application release and how it relates to the running install, through
 * the Latest, Upgrade, Downgrade, Installed and Suppressed flags. FillSerializableFields maps each
 * property to a named field with a getter and setter pair. DisplayName picks a readable label from
 * whichever descriptive field is filled in.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class AppUpdate : SerializableObject<AppUpdate>
{
    #region Constructors

    public AppUpdate() : base(DataObjectType.Unknown)
    {
    }

    #endregion Constructors

    #region Methods

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // Add<string> fixes the type for the first field, and the later calls infer theirs from
        // the getter. Tags has no setter, so it goes through its Text property and loading writes
        // into the existing Tags instance.
        fields.ForType<AppUpdate>()
            .Add<string>(nameof(Name), r => r.Name, (r, v) => r.Name = v)
            .Add(nameof(Platform), r => r.Platform, (r, v) => r.Platform = v)
            .Add(nameof(Sku), r => r.Sku, (r, v) => r.Sku = v)
            .Add(nameof(Version), r => r.Version, (r, v) => r.Version = v)
            .Add(nameof(MinVersion), r => r.MinVersion, (r, v) => r.MinVersion = v)
            .Add(nameof(MaxVersion), r => r.MaxVersion, (r, v) => r.MaxVersion = v)
            .Add(nameof(Description), r => r.Description, (r, v) => r.Description = v)
            .Add(nameof(Filename), r => r.Filename, (r, v) => r.Filename = v)
            .Add(nameof(ReleaseNotes), r => r.ReleaseNotes, (r, v) => r.ReleaseNotes = v)
            .Add(nameof(InfoUri), r => r.InfoUri, (r, v) => r.InfoUri = v)
            .Add(nameof(Tags), r => r.Tags.Text, (r, v) => r.Tags.Text = v)
            .Add(nameof(IsLatest), r => r.IsLatest, (r, v) => r.IsLatest = v)
            .Add(nameof(IsUpgrade), r => r.IsUpgrade, (r, v) => r.IsUpgrade = v)
            .Add(nameof(IsDowngrade), r => r.IsDowngrade, (r, v) => r.IsDowngrade = v)
            .Add(nameof(IsInstalled), r => r.IsInstalled, (r, v) => r.IsInstalled = v)
            .Add(nameof(IsSuppressed), r => r.IsSuppressed, (r, v) => r.IsSuppressed = v);
    }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Falls through Name, then Version, then Description, then Filename, skipping any that are
    /// null or whitespace, and ends at "Update". For example, a blank Name with Version "2.1" gives
    /// "Version 2.1"; with every field blank the result is "Update".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Version)
        ? string.IsNullOrWhiteSpace(Description) ? string.IsNullOrWhiteSpace(Filename)
            ? "Update" : Filename : Description
        : $"Version {Version}") : Name;

    public string Name { get; set; }

    public string Version { get; set; }

    public string MinVersion { get; set; }

    public string MaxVersion { get; set; }

    public string Platform { get; set; }

    public string Sku { get; set; }

    public string Description { get; set; }

    public string Filename { get; set; }

    public string InfoUri { get; set; }

    public string ReleaseNotes { get; set; }
    /// <summary>
    /// Get-only and created with the object, so it is never null. Serialization reads and writes it
    /// only through Tags.Text.
    /// </summary>
    public Tags Tags { get; } = new();

    public bool IsLatest { get; set; }
    public bool IsUpgrade { get; set; }
    public bool IsDowngrade { get; set; }
    public bool IsInstalled { get; set; }
    public bool IsSuppressed { get; set; }

    #endregion Properties
}
