/*
 * Creates records either by a compile-time type, limited to reference types that implement
 * IRecord, or by a MediaType chosen at run time.
 */
using OblaRo.Models;

namespace OblaRo.Services;

public interface IRecordFactory
{
    TRecord CreateRecord<TRecord>() where TRecord : class, IRecord;
    IMediaRecord CreateRecord(MediaType mediaType);
}
