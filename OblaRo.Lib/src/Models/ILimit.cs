namespace OblaRo.Models;

/// <summary>
/// Represents metadata about a type's limits, i.e. its beginning and ending points, validity, and additional information.
/// </summary>
public interface ILimit : IRecord, ICopyable<Limit>
{
    /// <summary>
    /// Keys of the L2 and L3 records this limit belongs to.
    /// </summary>
    int L2Id { get; set; }
    int L3Id { get; set; }

    /// <summary>
    /// Packed page-line integers matching FirstPageLine and LastPageLine.
    /// </summary>
    int FirstPgLn { get; set; }
    int LastPgLn { get; set; }

    PageLine FirstPageLine { get; set; }
    PageLine LastPageLine { get; set; }
    /// <summary>
    /// Range spanning FirstPageLine to LastPageLine.
    /// </summary>
    PageLineRange PageLineRange { get; set; }

    int HighlighterId { get; set; }
    int SegmentBarcodeId { get; set; }

    double MaxLineTime { get; set; }
    /// <summary>
    /// Tuned state of each end, matching the StartTuned and StopTuned bits of LimitFlags.
    /// </summary>
    bool IsStartTuned { get; set; }
    bool IsStopTuned { get; set; }

    /// <summary>
    /// False when the limit carries no transcript page-line positions.
    /// </summary>
    bool HasPageLines { get; }

    /// <summary>
    /// Begin and end of the range, in seconds.
    /// </summary>
    double Start { get; set; }
    double Stop { get; set; }

    /// <summary>
    /// The same begin and end as times, with the span between them.
    /// </summary>
    TimeSpan StartTime { get; set; }
    TimeSpan StopTime { get; set; }
    TimeSpan Duration { get; }
    TimeRange TimeRange { get; }

    /// <summary>
    /// True when the limit is coloured by a highlighter (a HighlighterId above zero).
    /// </summary>
    bool HasHighlighter { get; }

    /// <summary>
    /// A null isTuned leaves the current tuned state of that end unchanged; true or false sets it.
    /// </summary>
    void SetBeginTime(TimeSpan beginTime, bool? isTuned = null);
    void SetEndTime(TimeSpan endTime, bool? isTuned = null);
}
