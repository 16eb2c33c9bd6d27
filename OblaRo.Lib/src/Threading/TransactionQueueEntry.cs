/*
 * Pairs a work item with a transaction id, which must be at least 1 because the queue uses 0 to
 * mean no transaction is in progress.
 */
using OblaRo.Services;

namespace OblaRo.Threading;
// ===============================================================

public class TransactionQueueEntry
{
  public TransactionQueueEntry(IWork work, int transactionId)
  {
    Guard.IsBetween(1, int.MaxValue, transactionId);

    Work          = work;
    TransactionId = transactionId;
  }

  public IWork Work               { get; }
  public int   TransactionId      { get; }
}
