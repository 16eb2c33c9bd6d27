using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// A reference-counted case lifecycle; Close releases this holder's reference.
/// </summary>
public interface ICaseLifecycleContext : ICaseContextSource, IReferenceCounter
{
    /// <summary>
    /// Opens the case and reports progress through status.
    /// </summary>
    Task Open(IExecutionStatus status);

    /// <summary>
    /// Closes the case context, which releases its case context to the associated case provider, which may
    /// cause an application shutdown if the option to close on last reference removed is set.
    /// </summary>
    Task Close();
    /// <summary>
    /// When true, removing the last reference closes the case.
    /// </summary>
    bool CloseOnLastReferenceRemoved { get; set; }
}
