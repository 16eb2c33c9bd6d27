/*
 * A data-free async message, so senders can await all the tasks that handlers reply with.
 */
namespace OblaRo.Messaging;

public class MainViewReadyMessage : AsyncMessage
{
}
