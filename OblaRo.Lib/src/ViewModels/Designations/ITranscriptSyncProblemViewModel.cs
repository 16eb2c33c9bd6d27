/*
 * Contract for a view model describing one transcript sync problem: its kind, the affected lines,
 * page and line range, and message.
 */
using System;
using System.Collections.Generic;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Designations;

public interface ITranscriptSyncProblemViewModel : IViewModel, ICanUndo
{
    TranscriptSyncProblem Problem { get; }
    IReadOnlyList<ITranscriptLineViewModel> Lines { get; }
    PageLineRange Range { get; }
    string Message { get; }
}

public enum TranscriptSyncProblem
{
    /// <summary>
    /// Zero value, so an unset problem reads as Unknown.
    /// </summary>
    Unknown,
    TimecodeOutOfRange,
    SegmentOutOfRange
}
