namespace OblaRo.Services;

using Data;

/// <summary>
/// Provides an implementation of the <see cref="RepositoryReadContextBase"/>
/// </summary>
internal sealed class RepositoryReadOnlyContext : RepositoryReadContextBase
{
    /// <summary>
    /// Creates a <see cref="RepositoryReadOnlyContext"/> object
    /// </summary>
    /// <param name="operation">A <see cref="WorkOperation"/> object</param>
    /// <param name="transactions">
    /// A <see cref="TransactionQueue"/> object used to perform work within
    /// a read/write transaction
    /// </param>
    /// <param name="owner">The owning <see cref="Repository"/></param>
    public RepositoryReadOnlyContext
    (
        Threading.WorkOperation operation,
        Threading.TransactionQueue transactions,
        Repository owner
    ) :
    base
    (
        DatabaseAccess.ReadOnly,
        operation,
        transactions,
        owner
    )
    {
    }

    //
    // Protected
    //

    protected override Threading.ExecutionToken CreateToken() =>
        ((Threading.WorkOperation) Operation).CreateToken(false);
}
