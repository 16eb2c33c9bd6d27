/*
 * Exception carrying a fixed, generic message about failing to sync a transcript.
 */
namespace OblaRo.Services;

public class GentleException : Exception
{
    public GentleException() : base("An unknown error occurred while synching the transcript.")
    {
    }
}
