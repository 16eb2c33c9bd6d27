/*
 * Exception for a deadlock, derived from FormatException; when no message is given it builds
 * user-facing text whose wording depends on the current thread.
 */
namespace OblaRo;

public class DeadlockException : FormatException
{
  public DeadlockException()
    : base(GetDefaultMessage()) { }

  public DeadlockException(string message)
    : base(message) { }


  private static string GetDefaultMessage()
  {
    // Treats managed thread ID 1 as the UI thread; every other thread gets the background-process
    // wording.
    bool isUI = Thread.CurrentThread.ManagedThreadId == 1;
    string result = "I'm afraid I have some bad news. Please, have a seat." + Str.Nl2;
    if (isUI)
    {
      result += "There's a deadlock on the UI thread. In order to keep the entire app from crashing, the lock has been sprung automatically. Something is probably broken, so you should really close and re-lauch the app as soon as you can." + Str.Nl2;
    }
    else
    {
      result += "There's been a deadlock. A background process got tangled up and has been forecefully terminated. Probably a good idea to close and re-launch the app as soon as you can." + Str.Nl2;
    }
    // Both branches end with the same request to report the error and attach the log.
    result += "Please report this error, and include a copy of the error log. You'll find a link to the log in the Diagnostics section of the Preferences.";
    return result;
  }
}
