/*
 * Holds a highlighter's id, color, group and description, and copies them onto a Highlighter model
 * or onto another HighlighterSettings. SetDefaults does nothing, so a new instance keeps Id 0 and
 * a null Description.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Settings;

public class HighlighterSettings : SettingsBase<HighlighterSettings> , ICanCopyTo<Highlighter>
{
    public override void SetDefaults()
    {
    }

    public override HighlighterSettings CloneEmpty()
    {
        return new HighlighterSettings();
    }

    /// <summary>
    /// Both CopyTo overloads copy the same four members, and deepCopy is ignored in each.
    /// </summary>
    public virtual void CopyTo(Highlighter destination , bool deepCopy = false)
    {
        destination.Id = this.Id;
        destination.Color = this.Color;
        destination.Group = this.Group;
        destination.Description = this.Description;
    }

    public override void CopyTo(HighlighterSettings destination , bool deepCopy = false)
    {
        destination.Id = this.Id;
        destination.Color = this.Color;
        destination.Group = this.Group;
        destination.Description = this.Description;
    }

    public int Id { get; set; }

    public Color Color { get; set; }

    public HighlighterGroup Group { get; set; }

    public string? Description { get; set; }
}
