using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IRegisterMediaCommand"/>.
/// </summary>

public interface IRegisterMediaParameter
{
    /// <summary>
    /// Files to register as media records in the case.
    /// </summary>
    IReadOnlyArray<string> Paths { get; }

    Notebook AddToDestinationNotebook { get; }

    /// <summary>
    /// Insertion index within AddToDestinationNotebook; it only applies when a notebook is given.
    /// </summary>
    int AddToDestinationAtIndex { get; }

    bool CreateNotebooks { get; }
}
