/*
 * Defines an exception that carries the text of a failed assertion next to its message. Its
 * ToString output places the assertion on its own line after the message and before any inner
 * exception and stack trace.
 */
using System.Text;

namespace OblaRo;

/// <summary>
/// The exception that is thrown when an assertion fails.
/// </summary>
public class AssertionFailureException : Exception
{
    public AssertionFailureException(string assertion, string message) : base(message)
    {
        Assertion = assertion;
    }

    /// <summary>
    /// Without a message, the default "Assertion failed." is used.
    /// </summary>
    public AssertionFailureException(string assertion) : this(assertion, "Assertion failed.")
    {
    }

    /// <summary>
    /// The assertion text is empty here, so ToString prints an empty "Assertion:" line.
    /// </summary>
    public AssertionFailureException() : this(string.Empty, "An assertion failed.")
    {
    }

    #region Properties

    public string Assertion { get; }

    #endregion
    #region Methods

    public override string ToString()
    {
        var sb = new StringBuilder("AssertionFailureException");

        var message = Message;
        var innerException = InnerException;
        if (!String.IsNullOrEmpty(message))
        {
            sb.Append(": ").Append(message);
        }
        // This line is written even when Assertion is empty, so the layout of the output stays the
        // same in every case.
        sb.Append(Environment.NewLine + "Assertion: ").Append(Assertion).Append(Environment.NewLine);

        if (innerException != null)
        {
            sb.Append(" ---> ").Append(innerException)
                .Append(Environment.NewLine)
                .Append("   --- End of inner exception stack trace ---");
        }

        var stackTrace = StackTrace;
        if (stackTrace != null)
        {
            sb.Append(Environment.NewLine).Append(stackTrace);
        }

        return sb.ToString();
    }

    #endregion
}
