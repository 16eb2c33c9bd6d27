/*
 * Collects the remarks of one deposition segment as they are added, and lets readers fetch remarks
 * or words while transcription is still running. AddRemark stores a remark and its words under one
 * lock, then moves Current to the remark's end, which drives progress and completion. The
 * streaming GetRemarksAsync polls under that lock until the transcript is complete and every
 * stored remark has been yielded. The ranged remark and word queries build on that stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Models;


using static OblaRo.ViewModels.Designations.AutoSyncTranscription;

namespace OblaRo.ViewModels.Designations;

public class AutoSyncTranscription
{
  /// <summary>
  /// Guards both lists and both counts together, so a reader never sees a remark without its words.
  /// </summary>
  readonly object _remarksLock = new();
  readonly List<TranscribedRemark> _remarks = [];
  readonly List<TranscribedWord> _words = [];

  public AutoSyncTranscription(DepositionSegment segment)
  {
    Segment = segment;
    Current = TotalRange.Begin;
  }

  public async IAsyncEnumerable<TranscribedRemark> GetRemarksAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    TranscribedRemark? remark = null;
    // Position of the last remark yielded; each pass takes at most one new remark, in insertion
    // order.
    int index = -1;
    while (true)
    {
      cancellationToken.ThrowIfCancellationRequested();

      bool isComplete;
      using (TimedLocker.Lock(_remarksLock))
      {
        // Read with the remarks: AddRemark stores a remark before it moves Current, so a
        // transcript seen complete here already holds its last remark.
        isComplete = IsComplete;
        remark = null;
        if (_remarks.Count > 0 && _remarks.Count > index + 1)
        {
          remark = _remarks[++index];
        }
      }

      if (remark != null)
        yield return remark;
      else
      {
        if (isComplete)
          break;

        remark = null;
        // Nothing new yet and more may come, so poll again after 10 ms; cancelling during the wait
        // throws.
        await Task.Delay(10, cancellationToken);
      }
    }
  }

  public async Task<List<TranscribedRemark>> GetRemarksAsync(int startIndex, int count, CancellationToken cancellationToken = default)
  {
    var remarks = new List<TranscribedRemark>();
    var index = 0;
    await foreach (var remark in GetRemarksAsync(cancellationToken))
    {
      // The check runs before adding, so the loop stops only when a further remark arrives or the
      // transcript completes.
      if (remarks.Count >= count)
        break;
      if (index++ >= startIndex)
        remarks.Add(remark);
    }

    return remarks;
  }

  public async Task<List<TranscribedWord>> GetWordsAsync(int startIndex, int count, CancellationToken cancellationToken = default)
  {
    // Fast path when enough words are already stored; otherwise collect words from the first
    // remark on until startIndex + count are in hand or the stream ends.
    if (TryGetWords(startIndex, count, out var words))
      return words;

    words = new List<TranscribedWord>();
    var wordCount = startIndex + count;

    await foreach (var remark in GetRemarksAsync(cancellationToken))
    {
      words.AddRange(remark.Words);

      if (words.Count >= wordCount)
        break;
    }

    // Clamps to what arrived: start 5, count 10 with 8 words gives 3 words, start 9 gives none.
    var remainingCount = Math.Max(0, Math.Min(count, words.Count - startIndex));

    return words.GetRange(Math.Min(startIndex, words.Count), remainingCount);
  }

  public List<TranscribedRemark> GetRemarks()
  {
    using var locker = TimedLocker.Lock(_remarksLock);
    return _remarks.ToList();
  }

  public List<TranscribedWord> GetWords()
  {
    using var locker = TimedLocker.Lock(_remarksLock);
    return _words.ToList();
  }

  public List<TranscribedWord> GetWords(int startIndex)
  {
    using var locker = TimedLocker.Lock(_remarksLock);
    // Throws if startIndex is negative or beyond the word count; startIndex equal to the count
    // gives an empty list.
    return _words.GetRange(startIndex, _words.Count - startIndex);
  }

  public bool TryGetWords(int startIndex, int count, out List<TranscribedWord>? words)
  {
    using (var locker = TimedLocker.Lock(_remarksLock))
    {
      // All or nothing: with 8 stored words, start 5 count 3 succeeds, while count 4 returns false
      // with no partial range.
      if (_words.Count >= startIndex + count)
      {
        words = _words.GetRange(startIndex, count);
        return true;
      }
    }

    words = null;
    return false;
  }

  public TranscribedWord GetWord(int index)
  {
    using var locker = TimedLocker.Lock(_remarksLock);
    return _words[index];
  }

  public void AddRemark(TranscribedRemark remark)
  {
    using (var locker = TimedLocker.Lock(_remarksLock))
    {
      // RemarkIndex equals the remark's position in _remarks.
      remark.RemarkIndex = _remarks.Count;
      _remarks.Add(remark);
      _words.AddRange(remark.Words);
      WordCount = _words.Count;
      RemarkCount = _remarks.Count;
    }

    Current = remark.Range.End;
  }

  public int WordCount { get; private set; }
  public int RemarkCount { get; private set; }

  public DepositionSegment Segment { get; }
  public TimeRange TotalRange => Segment.TimeRange;

  public TimeSpan Current { get; private set; }
  /// <summary>
  /// Completion needs exact equality with the range end; the setter ignores its value and always
  /// completes.
  /// </summary>
  public bool IsComplete { get => Current == TotalRange.End; set { Current = TotalRange.End; } }

  /// <summary>
  /// Fraction of the segment covered: begin 10 s, end 70 s and current 40 s give 0.5.
  /// </summary>
  public float PercentComplete => (float)((Current.TotalSeconds - TotalRange.Begin.TotalSeconds) / TotalRange.Duration.TotalSeconds);
}
