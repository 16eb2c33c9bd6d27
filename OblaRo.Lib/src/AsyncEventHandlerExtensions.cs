namespace OblaRo;

public static class AsyncEventHandlerExtensions
{
    /// <summary>
    /// Raises an async event: each handler runs in turn and is awaited before the next; with no
    /// handler nothing happens.
    /// </summary>
    public static async Task InvokeAsync(this AsyncEventHandler? handler, object? sender, EventArgs? e = null)
    {
        if (handler is null)
            return;

        foreach (var h in handler.GetInvocationList().Cast<AsyncEventHandler>())
            await h(sender, e ?? EventArgs.Empty);
    }
}
