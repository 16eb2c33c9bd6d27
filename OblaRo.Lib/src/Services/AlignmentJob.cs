/*
 * Bundles the inputs of one forced-alignment run (the deposition, the lines to align, all lines
 * and segments, and the aligner settings) with the IWork that runs it. It exposes that work's task
 * and status, and lets callers stop it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services;

public class AlignmentJob
{
    public AlignmentJob(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> alignLines, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ForcedAlignerSettings settings, IWork work)
    {
        Deposition = deposition;
        AlignLines = alignLines;
        AllLines = allLines;
        AllSegments = allSegments;
        Settings   = settings;
        Work       = work;
        CreatedOn = DateTime.Now;
    }
    /// <summary>
    /// Cancels the work and then awaits it, so callers resume only after it has ended. A
    /// cancellation exception from the awaited task is swallowed; any other failure still
    /// propagates.
    /// </summary>
    public async Task Stop()
    {
        try
        {
            Work.TryCancel();
            await Task;
        }
        catch (OperationCanceledException)
        {
            // continue
        }
    }
    
    IWork Work { get; }
    public DateTime CreatedOn { get; }
    public Deposition Deposition { get; }
    public IReadOnlyList<ITranscriptLineViewModel> AlignLines { get; }
    public IReadOnlyList<ITranscriptLineViewModel> AllLines { get; }
    public IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; }
    public ForcedAlignerSettings Settings { get; }
    public Task Task => Work.Task;
    public IExecutionStatus Status => Work;
}
