namespace OblaRo.Models;

/// <summary>
/// A named tag that can be set on notebooks. Its text form is its name; the empty tag has none.
/// </summary>
public readonly struct Tag : IEquatable<Tag>
{
    public static Tag Empty { get; }

    private readonly string? _name;

    public Tag(string? name)
    {
        _name = name?.Trim();
    }

    /// <summary>
    /// Gets the name; the default tag has an empty name.
    /// </summary>
    public string Name => _name ?? string.Empty;

    public bool IsEmpty => Name.Length == 0;

    public bool Equals(Tag other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is Tag other && Equals(other);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);

    public static bool operator ==(Tag left, Tag right) => left.Equals(right);

    public static bool operator !=(Tag left, Tag right) => !left.Equals(right);

    public static bool TryParse(string? text, out Tag value)
    {
        value = new Tag(text);
        return text is not null;
    }

    public override string ToString() => Name;
}
