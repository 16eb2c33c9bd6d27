using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A source of media records; the media type stored in each row picks the record's class.
/// </summary>
public interface IMediaRecordSource : IRecordSource
{
}

/// <summary>
/// A source of media records of type <typeparamref name="TRecord"/>.
/// </summary>
public interface IMediaRecordSource<TRecord> : IMediaRecordSource, IRecordSource<TRecord>
    where TRecord : class, IMediaRecord
{
}

/// <summary>
/// A source of child media records, tied to the source of their parent media.
/// </summary>
public interface IMediaRecordSource<TRecord, TParent> : IMediaRecordSource<TRecord>, IRecordSource<TRecord, TParent>
    where TRecord : class, IMediaRecord
    where TParent : class, IMediaRecord
{
}
