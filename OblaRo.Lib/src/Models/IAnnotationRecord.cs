/*
 * An annotation media record with a filename, a default-filename setter and shared annotations.
 */
using OblaRo.Collections;

namespace OblaRo.Models;

public interface IAnnotationRecord : IMediaRecord<IAnnotationAttributes>, IL3Media
{
    void SetDefaultFilename();
    string Filename { get; set; }
    IRecordList<IAnnotationRecord> SharedAnnotations { get; }
    bool HasTreatmentFile { get; }
}
