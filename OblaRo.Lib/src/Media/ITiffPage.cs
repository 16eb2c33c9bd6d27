namespace OblaRo.Media;

/// <summary>
/// A page of a TIFF document, opened as an image.
/// </summary>
public interface ITiffPage : IImageableFile
{
}
