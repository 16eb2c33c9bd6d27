/*
 * Per-highlighter designation count and total duration, comparable for sorting.
 */
using System;

namespace OblaRo.Models;

public interface IDesignationSummary : IComparable<IDesignationSummary>
{
    int HighlighterId { get; }
    int DesignationCount { get; }
    TimeSpan Duration { get; }
}
