using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.Models
{
    public partial class Designation : ClipBase<Designation, DesignationAttributes, DepositionSegment, Link>, IChildMediaRecord<DesignationAttributes>
  {
    #region Constructors

    public Designation(IDataContext dataContext)
      : base(MediaType.Designation, dataContext)
    {
      CanReorderChildren = false;
      GetAttributes().ScrollText = true;
    }
    #endregion

    #region Override methods

    public override TimeRange GetTimeRange()
    {
      // Get the time range from the limit
      var limit = LimitInternal;
      if (limit == null) return base.GetTimeRange();
      var range = limit.StartTime.To(limit.StopTime);

      // If the limit is tuned, no futher calculations required
      if (limit.IsStartTuned && limit.IsStopTuned)
        return range;

      // If deposition lines are not available, no futher calculations possible
      if (Parent?.Parent is not { } deposition || !deposition.TryGetTranscriptLines(out var allLines)
        || GetDesignationLineRange(allLines) is not { IsEmpty: false } indexRange)
        return range;

      // Determine start and stop times
      var startTime = limit.IsStartTuned ? limit.StartTime : allLines[indexRange.Begin].VideoStartTime;
      // End is the inclusive index of the last designated line, so its stop time closes the clip.
      var stopTime = limit.IsStopTuned ? limit.StopTime : allLines[indexRange.End].VideoStopTime;
      return startTime.To(stopTime);
    }

    public IReadOnlyArray<TranscriptLine> GetDesignationLines(bool excludeEdits = false)
    {
      return GetDesignationLines(excludeEdits, out _);
    }

    public IReadOnlyArray<TranscriptLine> GetDesignationLines(bool excludeEdits, out RangeI indexRange)
    {
      // Get all lines in the deposition
      var deposition = Parent?.Parent;
      if (deposition?.TryGetTranscriptLines(out var allLines) != true)
      {
        indexRange = RangeI.Empty;
        return ReadOnlyArray<TranscriptLine>.Empty;
      }

      // Get the designation lines
      return GetDesignationLines(excludeEdits, allLines, out indexRange);
    }

    private IReadOnlyArray<TranscriptLine> GetDesignationLines(bool excludeEdits, IReadOnlyArray<TranscriptLine> allLines, out RangeI indexRange)
    {
      // Stays default when the edited lines are returned, so callers get no transcript indexes in
      // that case.
      indexRange = default;

      // Select the line range from the set of all lines
      if (UseEditedLinesForAllText)
      {
        // Don't clone when returning the Edited lines.
        // This line isn't saved to the DB, so never needs cloned
        return Attributes?.EditedLines?.ToReadOnly() ?? ReadOnlyArray<TranscriptLine>.Empty;
      }

      indexRange = GetDesignationLineRange(allLines);
      if (indexRange.IsEmpty) return ReadOnlyArray<TranscriptLine>.Empty;

      // Clone the lines because the original transcript might change
      var lines = allLines.Skip(indexRange.Begin).Take(indexRange.Length).SelectClonesToArray();

      // Update the selected lines that were edited
      var validLines = lines.AsReadOnlyArray();
      var editedLines = Attributes?.EditedLines;
      if (!excludeEdits && editedLines?.Count > 0)
      {
        try
        {
          foreach (var editedLine in editedLines.WhereNotNull())
          {
            // Attempt to find the related line
            int lineIndex = validLines.FindLineIndex(editedLine.PageLine);
            if (lineIndex < 0 || editedLine.Text == null) continue;

            // If the designation had been tuned, the edit field will be attached to the limit.
            // Therefore, transcript positions no longer apply.  If the text was changed to be the
            // same as the original transcript, this can be interpreted to mean that the line was not
            // actually edited
            bool hasDifferentText = editedLine.Text != lines[lineIndex].Text;
            bool isEdited = editedLine.IsEdited && hasDifferentText;
            if (isEdited)
              lines[lineIndex].Text = editedLine.Text;
            // IsEdited is reset when the edited text equals the transcript text, so an edit
            // reverted by hand no longer counts.
            lines[lineIndex].IsEdited = isEdited;
          }
        }
        catch (ArgumentOutOfRangeException e)
        {
          Log.Error(
            "The designation has been reverted to the original transcript text, due to a problem loading the edited designation text.",
            LogAspect.Designations_Tuning, e.ToString());
          // Clears the stored edits so later calls fall back to the transcript text.
          Attributes?.EditedLines?.Clear();
        }
      }
      return validLines;
    }

    private RangeI GetDesignationLineRange(IReadOnlyArray<TranscriptLine> allLines)
    {
      // Reject when limit is not defined
      ILimit limit = Limit;
      if (limit == null) return RangeI.Empty;

      // Get the first and last line
      var firstLine = limit.FirstPageLine;
      var lastLine = limit.LastPageLine;

      // Get the transcript indexes
      int indexBegin = allLines.FindLineIndex(firstLine);
      int indexEnd = allLines.FindLineIndex(lastLine);
      // Example: first line at index 10 and last at 14 gives 5 lines. A missing last line (-1) or
      // one before the first gives a count of zero or less, so the range is empty.
      int lineCount = indexEnd - indexBegin + 1;
      if (indexBegin < 0 || lineCount <= 0) return RangeI.Empty;

      // Return indexes
      return new RangeI(indexBegin, indexEnd);
    }

    /// <summary>
    /// Attempts to set the limit based on the designation lines, if the limit is out of range
    /// </summary>
    /// <returns>True, if the limit change is successful</returns>
    public bool CorrectTimeRangeIfInvalid()
    {
      // Reject if the limit is undefined or the time range is valid
      var limit = LimitInternal;
      // Only backward ranges are repaired; a range with Start equal to Stop counts as valid.
      if (limit == null || limit.Start <= limit.Stop)
        return false;

      // When transcript lines are not accessible, move the stop time to the start time
      if (!this.TryGetTranscriptLines(out var lines))
      {
        if (limit.Start > limit.Stop)
        {
          limit.Stop = limit.Start;
          limit.IsStopTuned = false;
        }
        SetDefaultName();
        return true;
      }

      // Reject if designation lines are unavailable
      return CorrectTimeRangeIfInvalid(lines);
    }

    private bool CorrectTimeRangeIfInvalid(IReadOnlyList<TranscriptLine> lines)
    {
      // Reject if the limit is undefined or the time range is valid
      var limit = LimitInternal;
      if (limit == null || limit.Start <= limit.Stop)
        return false;

      // Reject when lines are out of sequence
      var indexBegin = lines.FindLineIndex(limit.PageLineRange.Begin);
      var indexEnd = lines.FindLineIndex(limit.PageLineRange.End);
      // Also rejects a missing last line, since -1 is below any found first index.
      if (indexBegin > indexEnd || indexBegin < 0)
        return false;

      // Get the new start and stop time
      var firstLine = lines[indexBegin];
      var lastLine = lines[indexEnd];

      // Set start time
      if (limit.Start > firstLine.VideoStart)
      {
        limit.Start = firstLine.VideoStart;
        limit.IsStartTuned = false;
      }

      // Set stop time
      if (limit.Stop < lastLine.VideoStop)
      {
        limit.Stop = lastLine.VideoStop;
        limit.IsStopTuned = false;
      }

      // Unable to set valid range due to indexing issues
      if (limit.Start > limit.Stop)
      {
        limit.Stop = limit.Start;
        limit.IsStopTuned = false;
      }

      // The name is rebuilt from the page:line limits, which may have been reached through a
      // different range.
      SetDefaultName();

      // Return limit validity
      return true;
    }

    #endregion

    #region Overrides

    public override bool HasDefaultName()
    {
      var rx = CreateDefaultNameRegex();
      return Name is { } name && rx.IsMatch(name);
    }

    public override bool SetDefaultName()
    {
      // Reject when the parent deposition is unavailable
      var limit = LimitInternal;
      var deposition = Parent?.Parent;
      if (limit == null || deposition == null)
        return false;

      // Update name and return whether name changed
      string name = $"{limit.FirstPageLine} - {limit.LastPageLine} {deposition.Name}";
      // Returning false for an unchanged name lets callers tell whether anything was updated.
      if (Name == name)
        return false;

      Name = name;
      return true;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Updates Limit.MaxLineTime to the longest possible theoretical line time
    /// after an designation limit change.
    /// </summary>
    public void SetMaxLineTime()
    {
      // Return if there is no limit
      var limit = this.LimitInternal;
      if (limit == null) return;

      // Iterate through lines looking for the maximum contiguous tuned line duration
      TimeSpan maxDuration = TimeSpan.Zero;
      var lines = GetDesignationLines();

      // Get start and stop time
      var timeStart = limit.StartTime;
      var timeStop = limit.StopTime;

      // Compare line times to designation times;
      // Set maxDuration to the longest duration possible
      foreach (TranscriptLine line in lines)
      {
        TimeSpan lineStartTime = line.VideoStartTime;
        if (timeStart > lineStartTime) lineStartTime = timeStart;

        TimeSpan lineStopTime = line.VideoStopTime;
        if (lineStopTime > timeStop) lineStopTime = timeStop;

        // Lines entirely outside the window yield no positive duration and are ignored.
        if (lineStopTime > lineStartTime)
        {
          TimeSpan duration = lineStopTime - lineStartTime;
          if (duration > maxDuration) maxDuration = duration;
        }
      }

      // Set MaxLineTime
      limit.MaxLineTime = maxDuration.TotalSeconds;
    }

    /// <summary>
    /// Matches names in the SetDefaultName format, with one or more page digits and exactly two
    /// line digits on each side.
    /// </summary>
    private static Regex CreateDefaultNameRegex() => new(@"^\d\d*:\d\d - \d\d*:\d\d .*$");

    public bool UseEditedLinesForAllText { get; set; }

    /// <summary>
    /// Keeps the designation's lines from its deposition's transcript (with its edits unless
    /// excludeEdits) as its edited lines; where the transcript gives none, the edited lines stay.
    /// </summary>
    public Task LoadEditedLines(bool excludeEdits)
    {
      var lines = GetDesignationLines(excludeEdits);
      if (lines.Count > 0)
        GetAttributes().EditedLines = lines.ToList();
      return Task.CompletedTask;
    }

    #endregion
  }
}
