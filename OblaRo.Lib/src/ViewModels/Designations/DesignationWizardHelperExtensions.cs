/*
 * Builds designation script trees from a flat, ordered sequence of wizard lines. Script,
 * deposition and highlighter lines update one shared TreeCreationParameters, and each later
 * designation line takes its context from it, becoming one candidate, or two when its range
 * crosses into the next segment. Candidates are then matched against a copy of their script's
 * existing scenes, strictest test first, and a claimed scene is removed from that shared copy so
 * no other candidate can take it. Candidates still unmatched get fresh scenes. The scenes are then
 * reattached to their scripts in line order with barcode ids numbered from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.ViewModels.Designations
{
  /// <summary>
  /// Provides extension methods for <see cref="IDesignationsTreeViewModel"/> that
  /// assist with automatically creating designation script trees based on
  /// suggested line ranges (see <see cref="IDesignationsWizardLineViewModel"/>).
  /// </summary>
  public static class DesignationWizardHelperExtensions
  {
    #region TreeCreationParameters Class

    /// <summary>
    /// Mutable context overwritten as lines are read; a candidate copies Line, Script, Deposition
    /// and Highlighter when it is built, so later changes here do not reach candidates already
    /// made.
    /// </summary>
    private class TreeCreationParameters
    {
      public IDesignationsTreeViewModel Tree;
      public IDesignationsWizardLineViewModel Line;
      public DesignationScript Script;
      public Deposition Deposition;
      public Highlighter Highlighter;
    }

    #endregion // TreeCreationParameters Class

    #region TreeItemCandidate Class

    /// <summary>
    /// One page-line range waiting to become a scene; Scene and Designation stay null until
    /// ProcessDesignation builds them.
    /// </summary>
    private class TreeItemCandidate
    {
      #region Members

      public TreeCreationParameters CreationParameters;

      public readonly IDesignationsWizardLineViewModel Line;
      public readonly PageLineRange Range;
      public readonly DesignationScript Script;
      public readonly Deposition Deposition;
      public Highlighter Highlighter;
      public DesignationScene Scene;
      public Designation Designation;

      public TreeItemMatchLevel? MatchedAtLevel;
      /// <summary>
      /// The same list instance is shared by all candidates of one script, so a removal made for
      /// one candidate hides that scene from the rest.
      /// </summary>
      public readonly List<DesignationScene> MatchableScenes;

      #endregion // Members

      #region Constructors

      public TreeItemCandidate(TreeCreationParameters param, PageLineRange range, List<DesignationScene> existingScenes)
      {
        CreationParameters = param;
        Line = param.Line;
        Script = param.Script;
        Deposition = param.Deposition;
        Highlighter = param.Highlighter;
        MatchableScenes = existingScenes;
        MatchedAtLevel = TreeItemMatchLevel.None;

        Range = range;

        // A designation line met before any script or deposition line leaves Script or Deposition
        // null and is rejected here.
        Guard.IsNotNull(Line, nameof(Line));
        Guard.IsNotNull(Script, nameof(Script));
        Guard.IsNotNull(Deposition, nameof(Deposition));
        Guard.IsNotNull(Highlighter, nameof(Highlighter));
        Guard.IsNotNull(MatchableScenes, nameof(MatchableScenes));
      }

      #endregion // Constructors
    }

    #endregion // TreeItemCandidate Class

    #region TreeItemMatchLevel Enum

    /// <summary>
    /// Declared from weakest to strictest test; the order in which passes run comes from
    /// levelsToCheck in CreateTreeItems, not from these values.
    /// </summary>
    private enum TreeItemMatchLevel
    {
      None = 0,
      PageLineEnd,
      PageLineBegin,
      PageLineRange,
      HighlighterAndPageLineRange,
      Reference
    }

    #endregion // TreeItemMatchLevel Enum

    #region Public Extensions

    /// <summary>
    /// Uses the suggested designation lines in the given <see cref="IReadOnlyArray{IDesignationsWizardLineViewModel}"/>
    /// to create the designation script tree structure for the given <see cref="IDesignationsTreeViewModel"/>. In
    /// addition, any existing designations are matched with the appropriate audio files to create the audio slices
    /// in order to create the final designation scene tree for each valid designation script found.
    /// </summary>
    /// <param name="tree">The current <see cref="IDesignationsTreeViewModel"/>.</param>
    /// <param name="lines">The list of suggested designation lines.</param>
    public static async Task<IReadOnlyArray<DesignationScript>> CreateTreeItems(this IDesignationsTreeViewModel tree, IReadOnlyArray<IDesignationsWizardLineViewModel> lines, IRepositoryReadContext repo)
    {
      // Designations read before any highlighter line get the tree's default highlighter.
      var param = new TreeCreationParameters() { Tree = tree, Highlighter = tree.TranscriptToolkit.DefaultHighlighter };
      var candidates = new List<TreeItemCandidate>();
      List<DesignationScene> existingScenes = null;
      DesignationScript script = null;

      foreach (var line in lines)
      {
        param.Line = line;

        if (!ProcessNonDesignation(param))
        {
          // The copy is taken each time the script differs from the previous designation's script;
          // it is a copy because matches are removed from it and the live children are cleared
          // later.
          if(param.Script != script)
          {
            script = param.Script;
            existingScenes = new List<DesignationScene>(script.Children.ReadOnly); // make *copy* for modifying
          }

          candidates.AddRange(await CreateCandidates(param, existingScenes, repo));
        }
      }

      var levelsToCheck = new TreeItemMatchLevel[]
      {
        TreeItemMatchLevel.Reference,
        TreeItemMatchLevel.HighlighterAndPageLineRange,
        TreeItemMatchLevel.PageLineRange,
        TreeItemMatchLevel.PageLineBegin,
        TreeItemMatchLevel.PageLineEnd
      };

      // Each level is one pass over all candidates; those already holding a scene return true at
      // once, and the loop stops early once a pass leaves none unmatched.
      foreach (var level in levelsToCheck)
      {
        var anyUnmatched = false;

        foreach (var candidate in candidates)
        {
          if (!await ProcessDesignation(candidate, level, false, repo))
          {
            anyUnmatched = true;
          }
        }

        if (!anyUnmatched)
        {
          break; // all designations have been matched and the remaining match levels do not need to be checked
        }
      }

      // With level None, FindCandidateMatch returns null, so each remaining candidate gets a fresh
      // scene; if its time range cannot be found, Scene stays null and the candidate is skipped
      // below.
      foreach (var candidate in candidates)
      {
        await ProcessDesignation(candidate, TreeItemMatchLevel.None, true, repo);
      }

      var rootItems = new List<DesignationScript>();
      script = null;
      int index = 1;

      // Candidates are in line order, so each run of one script is contiguous; at a new script its
      // children are cleared and numbering restarts, e.g. three scenes in script A get BarcodeId
      // 1, 2, 3.
      foreach (var candidate in candidates)
      {
        var scene = candidate.Scene;

        if (scene != null)
        {
          if (candidate.Script != script)
          {
            script = candidate.Script;
            script.Children.Clear();
            rootItems.Add(script);
            index = 1;
          }

          scene.BarcodeId = index++;
          script.Children.Add(scene);
        }
      }

      foreach (var s in rootItems)
      {
        // Display order is assigned once every scene has been added.
        s.Children.ReassignDisplayOrder();
      }

      return ReadOnlyArray.AsReadOnlyArray(rootItems);
    }

    #endregion // Public Extensions

    #region Helpers

    /// <summary>
    /// Returns false only for a designation line; script, deposition and highlighter lines update
    /// the context, and any other line is skipped.
    /// </summary>
    private static bool ProcessNonDesignation(TreeCreationParameters param)
    {
      if (param.Line.IsScript)
      {
        param.Script = param.Line.ScriptRecord;
        return true;
      }

      if (param.Line.IsDeposition)
      {
        var depo = param.Line.Deposition;
        param.Deposition = depo;

        // Only the call itself matters here; both its result and its out value are discarded.
        depo.TryGetTranscriptLines(out _);

        return true;
      }

      if (param.Line.IsHighlighter)
      {
        param.Highlighter = param.Line.Highlighter;
        return true;
      }

      if (!param.Line.IsDesignation)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Returns true when the candidate already has a scene or one was built now; returns false when
    /// there is no match and createIfNoMatch is false, or when no time range can be found for the
    /// range.
    /// </summary>
    private static async Task<bool> ProcessDesignation(TreeItemCandidate candidate, TreeItemMatchLevel level, bool createIfNoMatch, IRepositoryReadContext repo)
    {
      if (candidate.Scene != null)
      {
        return true;
      }

      DesignationScene match = FindCandidateMatch(candidate, level);

      if (match == null && !createIfNoMatch)
      {
        return false;
      }

      var toolkit = candidate.CreationParameters.Tree.TranscriptToolkit;
      var range = candidate.Range;
      // The segment is looked up by the range's first line; after a split, each half lies inside
      // its own segment.
      var segment = await toolkit.FindSegment(range.Begin, candidate.Deposition, repo);

      var newItem = candidate.Script.CreateChild();
      var newSeg = segment.CreateChild();

      if (match != null)
      {
        match.CopyTo(newItem, true, true);

        var oldSeg = (Designation)match.Attachment;

        if (oldSeg != null)
        {
          oldSeg.CopyTo(newSeg, true, true);
        }

        // The children are cloned, so the new designation holds its own copies rather than the old
        // designation's children.
        if (oldSeg is { HasChildren: true })
        {
          var oldChildIds = oldSeg.Children;
          var newChildIds = ReadOnlyArray.AsReadOnlyArray(oldChildIds.SelectToArray(c =>
          {
            return c.Clone(true, true);
          }));

          newSeg.Children.SetItems(newChildIds);
        }
      }
      else
      {
        newSeg.Limit = newSeg.CreateLimit();
      }

      newSeg.Parent = segment;
      newItem.Attachment = newSeg;

      // On failure the new scene is never stored on the candidate, so it stays unmatched and is
      // tried again at the next level.
      if (!toolkit.TryGetTimeRange(candidate.Deposition, range, out var timeRange, out var time))
      {
        return false;
      }

      if (MediaRecord.IsTranscriptSynced(segment))
      {
        // The segment's time range is shifted back by its own begin so it starts at zero. For a
        // segment at 100s–160s this gives 0–60s, and a computed 50–75s is clamped to 50–60s.
        var limitRange = segment.Limit.TimeRange.Offset(segment.Limit.TimeRange.Begin.Negate());
        var begin = timeRange.Begin.Constrain(limitRange);
        var end = timeRange.End.Constrain(limitRange);
        timeRange = new TimeRange(begin, end);
      }

      var limit = newSeg.Limit;

      // The tuned flags copied from a match are kept only for an end whose page line is unchanged.
      // This check must come before FirstPageLine and LastPageLine are overwritten below.
      if (limit.FirstPageLine != range.Begin)
      {
        limit.IsStartTuned = false;
      }

      if (limit.LastPageLine != range.End)
      {
        limit.IsStopTuned = false;
      }

      if (!limit.IsStartTuned)
      {
        limit.SetBeginTime(timeRange.Begin);
      }

      if (!limit.IsStopTuned)
      {
        limit.SetEndTime(timeRange.End);
      }

      // Page lines, segment id, highlighter and max line time are stamped after the times are set,
      // so they always reflect the candidate's range.
      newSeg.CorrectTimeRangeIfInvalid();
      limit.SegmentBarcodeId = segment.Limit.SegmentBarcodeId;
      limit.FirstPageLine = range.Begin;
      limit.LastPageLine = range.End;
      limit.HighlighterId = candidate.Highlighter.Id;
      limit.MaxLineTime = time.TotalSeconds;

      newSeg.SetDefaultName();

      candidate.Scene = newItem;
      candidate.Designation = newSeg;

      if (match != null)
      {
        candidate.MatchedAtLevel = level;
        // Removing the match from the shared list lets it be claimed only once per script.
        candidate.MatchableScenes.Remove(match);
      }

      return true;
    }

    private static async Task<List<TreeItemCandidate>> CreateCandidates(TreeCreationParameters param, List<DesignationScene> existingScenes, IRepositoryReadContext repo)
    {
      // The line's own designation gives the full range; both of its ends are looked up to see
      // whether it spans a segment boundary.
      var totalRange = param.Line.Designation.Limit.PageLineRange;
      var beginSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.Begin, param.Deposition, repo);
      var endSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.End, param.Deposition, repo);

      // A missing end segment is looked up once more; if it is still missing, the line yields no
      // candidates.
      if(endSegment == null)
      {
        Guard.Break();
        endSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.End, param.Deposition, repo);

        if (endSegment == null)
        {
          return new List<TreeItemCandidate>();
        }
      }

      var ranges = ReadOnlyArray.AsReadOnlyArrayOf(totalRange);

      if (beginSegment != endSegment)
      {
        if (beginSegment.Limit.SegmentBarcodeId + 1 != endSegment.Limit.SegmentBarcodeId)
        {
          return new List<TreeItemCandidate>();
        }

        var segmentRange1 = new PageLineRange(totalRange.Begin, beginSegment.Limit.PageLineRange.End);
        var segmentRange2 = new PageLineRange(endSegment.Limit.PageLineRange.Begin, totalRange.End);

        ranges = ReadOnlyArray.AsReadOnlyArray(segmentRange1, segmentRange2);
      }

      var candidates = new List<TreeItemCandidate>();

      foreach (var range in ranges)
      {
        candidates.Add(new TreeItemCandidate(param, range, existingScenes));
      }

      return candidates;
    }

    /// <summary>
    /// Returns the first scene in the shared list that passes the test for the given level, or null
    /// when the list is empty or the level is None.
    /// </summary>
    private static DesignationScene FindCandidateMatch(TreeItemCandidate candidate, TreeItemMatchLevel level)
    {
      var sc = candidate.MatchableScenes;

      if (sc == null || sc.Count == 0)
      {
        return null;
      }

      switch (level)
      {
        case TreeItemMatchLevel.PageLineBegin:
          return sc.FirstOrDefault(s =>
          {
            if (s.Attachment is not Designation seg)
            {
              return false;
            }

            // The null-conditional with == true counts a scene whose designation has no limit as a
            // non-match.
            return seg.Limit?.FirstPageLine.IsEquivalent(candidate.Range.Begin) == true;
          });

        case TreeItemMatchLevel.PageLineRange:
          return sc.FirstOrDefault(s =>
          {
            if (s.Attachment is not Designation seg)
            {
              return false;
            }

            return seg.Limit?.PageLineRange.IsEquivalent(candidate.Range) == true;
          });

        case TreeItemMatchLevel.HighlighterAndPageLineRange:
          return sc.FirstOrDefault(s =>
          {
            if (s.Attachment is Designation seg && seg.Limit.HighlighterId == candidate.Highlighter?.Id)
            {
              return seg.Limit.PageLineRange.IsEquivalent(candidate.Range);
            }

            return false;
          });

        case TreeItemMatchLevel.Reference:
          // Matches the existing scene whose attachment is the very designation the wizard line
          // came from. For a split line, only the first half can claim it, since the claimed scene
          // is then removed.
          return sc.FirstOrDefault(s => s.Attachment as Designation == candidate.Line?.Designation);

        case TreeItemMatchLevel.PageLineEnd:
          return sc.FirstOrDefault(s =>
          {
            if (s.Attachment is not Designation seg)
            {
              return false;
            }

            return seg.Limit.LastPageLine.IsEquivalent(candidate.Range.End); 
          });

        default:
          return null;
      }
    }

    #endregion // Helpers
  }
}
