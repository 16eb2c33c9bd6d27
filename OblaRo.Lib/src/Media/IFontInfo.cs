/*
 * Describes a font by name, weight and style variant, and file path.
 */
namespace OblaRo.Media;

public interface IFontInfo
{
    public string Name { get; }
    public FontVariant Variant { get; }
    public string Path { get; }
}
