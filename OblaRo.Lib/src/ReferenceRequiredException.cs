namespace OblaRo;

/// <summary>
/// Exception thrown when a required reference is missing.
/// </summary>
public class ReferenceRequiredException()
	: System.InvalidOperationException("This operation requires a reference.")
{
}
