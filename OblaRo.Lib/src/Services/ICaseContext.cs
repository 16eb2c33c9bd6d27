using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Represents a unified window into an open case, both its data and related services.
/// </summary>
public interface ICaseContext : IDisposable
{
    /// <summary>
    /// Creates a new renderer on each call.
    /// </summary>
    ITranscriptLineRenderer CreateTranscriptLineRenderer();

    IMediaRegistrar MediaRegistrar { get; }
    IRepository Repository { get; }
    ICasePaths CasePaths { get; }
    ICaseActivityLogger ActivityLogger { get; }
    CaseProperties CaseProperties { get; }
    User User { get; }
    string? CaseName { get; }
    /// <summary>
    /// False once the case has closed, even if this context is still held.
    /// </summary>
    bool IsOpen { get; }
}
