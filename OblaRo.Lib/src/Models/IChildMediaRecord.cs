/*
 * A child media record with a barcode ID, a media parent and its source.
 */
namespace OblaRo.Models;

public interface IChildMediaRecord : IChildRecord, IMediaRecord
{
    int BarcodeId { get; set; }
    IParentMediaRecord Parent { get; set; }
    string SourceId { get; set; }
    MediaType SourceType { get; set; }
}
