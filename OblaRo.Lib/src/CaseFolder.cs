/*
 * Declares case folder kinds: Unknown is the zero value, followed by eight named folders.
 */
namespace OblaRo;

public enum CaseFolder
{
    Unknown,
    Audiovisuals,
    Exports,
    Documents,
    Native,
    Reports,
    SynchedVideos,
    Transcripts,
    Treatments
}
