/*
 * An empty AsyncMessage, so the tasks of async handlers are gathered as its replies.
 */
namespace OblaRo.Messaging;

#pragma warning disable IDE0040

public class FocusMessage : AsyncMessage
{
}

#pragma warning restore IDE0040
