/*
 * Maps a clip's Limit to and from flat XML attributes. The constructor copies a Limit and its
 * media id into these attributes, turning the two tuned flags into text through ToYesNo. CopyTo
 * writes the attributes back onto an existing Limit that the caller supplies.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

public class LimitDto : CreateableDto<Limit>
{
    public LimitDto() : base()
    {
    }

    public LimitDto(MediaId mediaId, Limit limit)
    {
        MediaId = mediaId.ToString();
        HighlighterId = limit.HighlighterId;
        LastPgLn = limit.LastPgLn;
        FirstPgLn = limit.FirstPgLn;
        StopTuned = limit.IsStopTuned.ToYesNo();
        StartTuned = limit.IsStartTuned.ToYesNo();
        StartTime = limit.Start;
        StopTime = limit.Stop;
        // VideoId is paired with SegmentBarcodeId here and in CopyTo, so the two names refer to
        // the same value.
        VideoId = limit.SegmentBarcodeId;
    }

    public override void CopyTo(Limit destination, bool deepCopy = false)
    {
        destination.SegmentBarcodeId = VideoId;
        destination.Start = StartTime;
        destination.Stop = StopTime;
        // A flag is true only when the lowercased attribute equals true.ToYesNo(). A missing
        // attribute is null, compares unequal, and so becomes false.
        destination.IsStartTuned = (StartTuned?.ToLower()) == true.ToYesNo();
        destination.IsStopTuned = (StopTuned?.ToLower()) == true.ToYesNo();

        // Both ends must be positive. An absent attribute deserializes as 0, so with FirstPgLn 0
        // and LastPgLn 12 the destination keeps whatever PageLineRange it already had.
        if (FirstPgLn > 0 && LastPgLn > 0)
        {
            destination.PageLineRange = new PageLineRange(FirstPgLn, LastPgLn);
        }

        destination.HighlighterId = HighlighterId;
    }

    [System.Xml.Serialization.XmlAttribute("mediaID")]
    public string MediaId
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("highlighter")]
    public int HighlighterId
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("lastPGLN")]
    public int LastPgLn
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("firstPGLN")]
    public int FirstPgLn
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("stopTuned")]
    public string StopTuned
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("startTuned")]
    public string StartTuned
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("stopTime")]
    public double StopTime
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("startTime")]
    public double StartTime
    {
        get;
        set;
    }

    [System.Xml.Serialization.XmlAttribute("videoID")]
    public int VideoId
    {
        get;
        set;
    }
}
