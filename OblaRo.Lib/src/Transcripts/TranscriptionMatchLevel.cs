/*
 * Four match levels; the both-sources value 3 equals the two single-source values 1 and 2
 * combined.
 */
namespace OblaRo.Transcripts;

public enum TranscriptionMatchLevel
{
    None                   = 0,
    FoundInTranscriptOnly  = 1,
    FoundInAudioOnly       = 2,
    FoundInTranscriptAndAudio = 3,
}
