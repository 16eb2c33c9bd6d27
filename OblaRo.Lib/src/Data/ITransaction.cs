namespace OblaRo.Data;

/// <summary>
/// One unit of work against a database, opened by its <see cref="Source"/>. Disposing it ends the
/// work; anything not committed through the source is rolled back.
/// </summary>
public interface ITransaction : IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the work may be tried again after a busy database.
    /// </summary>
    bool IsRetryAllowed { get; }

    /// <summary>
    /// Gets a value indicating whether this transaction can write.
    /// </summary>
    bool IsWriteable { get; }

    /// <summary>
    /// Gets a value indicating whether anything has been committed through this transaction.
    /// </summary>
    bool IsAnyCommitted { get; }

    /// <summary>
    /// Gets the unique identifier of this transaction.
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Gets the user on whose behalf the work is done.
    /// </summary>
    int UserId { get; }

    /// <summary>
    /// Gets the database that opened this transaction and commits it.
    /// </summary>
    ITransactionSource Source { get; }
}
