namespace OblaRo.Web.Contracts;

/// <summary>
/// The web API could not carry out a fulfillment plan (it answered Conflict); retrying will not
/// help.
/// </summary>
public class PlanFailedException : Exception
{
    public PlanFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
