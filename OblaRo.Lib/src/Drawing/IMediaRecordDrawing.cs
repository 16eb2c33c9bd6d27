using OblaRo.Models;

namespace OblaRo.Drawing;

/// <summary>
/// A drawing that shows a media record.
/// </summary>
public interface IMediaRecordDrawing : ICanvasDrawing
{
    MediaRecordSet RecordSet { get; }
}
