namespace OblaRo.Data;

/// <summary>
/// A database that opens transactions and commits them.
/// </summary>
public interface ITransactionSource
{
    /// <summary>
    /// Gets a text that names the source, such as its file path.
    /// </summary>
    string Descriptor { get; }

    ITransaction BeginTransaction(DatabaseAccess access = DatabaseAccess.Unspecified, bool disallowRetries = false, int? userId = null, int? transactionId = null);

    void CommitTransaction(ITransaction transaction);
}
