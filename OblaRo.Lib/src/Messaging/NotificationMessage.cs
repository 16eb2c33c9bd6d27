/*
 * Holds a notification text that raises property changes and can expire, either when a timer
 * started in the constructor runs out or when Expire is called. The Expired event is raised only
 * after the state holder accepts the move to Expired.
 */
using OblaRo.Utils;

namespace OblaRo.Messaging;

public class NotificationMessage : ObservableMessage
{
    public const int DefaultNotificationDurationMilliseconds = 2500;
    public event EventHandler? Expired;

    private enum ExpireState
    {
        NotExpired,
        Expiring,
        Expired,
    }

    private readonly StateHolder<ExpireState> _state = new (ExpireState.NotExpired);
    private string _message = string.Empty;

    public NotificationMessage(string message, int durationMilliseconds = DefaultNotificationDurationMilliseconds)
    {
        this.Message = message;

        // A duration of 0 or less starts no timer, so only Expire can end the notification.
        if (durationMilliseconds <= 0) return;

        // The continuation runs after the delay and may raise Expired on a different thread than
        // the one that created the message. Exceptions thrown by handlers are logged here and do
        // not stay in an unobserved task.
        Task.Delay(durationMilliseconds).ContinueWith(t =>
        {
            try
            {
                OnExpired();
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.StatusBar);
            }
        });
    }

    public void Expire()
    {
        // Expire returns early unless the state holder agrees to move to Expiring from a state
        // other than Expiring or Expired.
        if (!_state.TrySetIfNot(ExpireState.Expiring, ExpireState.Expired, ExpireState.Expiring)) return;

        OnExpired();
    }

    private void OnExpired()
    {
        if (!_state.TrySet(ExpireState.Expired)) return;

        Expired?.Invoke(this, EventArgs.Empty);
    }

    public bool IsExpired => _state.Current == ExpireState.Expired;

    public string Message
    {
        get => _message;
        set => Notifier.SetProperty(ref _message, value);
    }
}
