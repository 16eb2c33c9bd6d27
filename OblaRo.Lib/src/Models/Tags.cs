using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// The tags of a record, stored in one text field as their names separated by semicolons.
/// </summary>
public class Tags : ObservableList<Tag>
{
    private const char Separator = ';';

    /// <summary>
    /// Gets the first tag, or null when there is none.
    /// </summary>
    public Tag? First => Count > 0 ? this[0] : null;

    /// <summary>
    /// Gets or sets the stored text; setting it replaces the tags, leaving out empty names.
    /// </summary>
    public string? Text
    {
        get => Count > 0 ? string.Join(Separator.ToString(), ReadOnly.Select(t => t.Name)) : null;
        set => SetItems((value ?? string.Empty)
            .Split(Separator)
            .Select(n => new Tag(n))
            .Where(t => !t.IsEmpty)
            .ToReadOnly());
    }
}
