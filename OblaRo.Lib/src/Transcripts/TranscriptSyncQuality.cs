/*
 * Quality levels ordered from Low to High, with Unknown as the zero default.
 */
namespace OblaRo.Transcripts;

public enum TranscriptSyncQuality
{
    Unknown = 0,
    Low     = 1,
    Medium  = 2,
    High    = 3,
}
