/*
 * Read-only repository context: it fixes access to ReadOnly, so its lock file is shared, and
 * creates its execution tokens from a WorkOperation, passing false.
 */
namespace OblaRo.Data;

using OblaRo.Threading;

internal sealed class RepositoryReadOnlyContext :
    RepositoryReadContextBase
{
    public RepositoryReadOnlyContext(
        WorkOperation operation,
        TransactionQueue transactions,
        Repository owner)
        : base(DatabaseAccess.ReadOnly, operation, transactions, owner)
    {
    }

    protected override ExecutionToken CreateToken() => ((WorkOperation)Operation).CreateToken(false);
}
