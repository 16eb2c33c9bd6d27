namespace OblaRo;

/// <summary>
/// Exception thrown when an operation needs the open case and no case is open, or it is closing.
/// </summary>
public class CaseNotAvailableException()
	: System.InvalidOperationException("This operation requires an open case, and no case is available.")
{
}
