/*
 * Carries one transcribed remark to handlers together with the transcription progress, both fixed
 * at construction.
 */
using OblaRo.Models;

namespace OblaRo.Services;

public class TranscribedRemarkEventArgs : EventArgs
{
    public TranscribedRemarkEventArgs(TranscribedRemark remark, float percentComplete)
    {
        Remark = remark;
        PercentComplete = percentComplete;
    }

    public TranscribedRemark Remark { get; }
    public float PercentComplete { get; }
}
