/*
 * Resolves record sources from a generic or run-time type, a storage location, a media type or a
 * record. It also moves between parent and child sources in both directions.
 */
using System;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Services;

public interface IRecordSourceProvider
{
    IRecordSource<TRecord> GetSource<TRecord>() where TRecord : class, IRecord;
    IRecordSource GetSource(Type type);
    IRecordSource GetSource(RecordSourceLocation location);    
    IRecordSource GetSource(MediaType mediaType);
    IRecordSource GetSource(IRecord record);
    IChildSource GetChildSource(IRecordSource source);
    IChildSource GetChildSource(IParentRecord parent);
    /// <summary>
    /// Unlike the overload above, this one also returns a filter through the out parameter, and
    /// that filter may be null.
    /// </summary>
    IChildSource GetChildSource(IParentRecord parent, out IRecordFilter? childFilter);
    IRecordSource GetParentSource(IChildRecord child);
}
