#region

using OblaRo.Settings;

#endregion

namespace OblaRo.Services;

/// <summary>
/// Represents an exception thrown when rasterizing a PDF document fails.
/// </summary>
public class PdfRasterizerException(string message, string uri, Exception innerException) : Exception(
        message, innerException)
{
    /// <summary>
    /// The source location of the document that failed to rasterize; it may be null or blank when
    /// none was known.
    /// </summary>
    public string Uri { get; } = uri;
    /// <summary>
    /// Callers should check this before showing or using Uri, since whitespace-only values count as
    /// absent.
    /// </summary>
    public bool HasUri => !string.IsNullOrWhiteSpace(Uri);
}
