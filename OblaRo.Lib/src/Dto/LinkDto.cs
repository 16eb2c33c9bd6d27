/*
 * Flattens a Link into XML attributes, turning its boolean flags into yes/no strings with ToYesNo
 * and recording its page, line, start time and attachment identity.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

public class LinkDto : DataTransferObject
{
    public LinkDto()
    { }


    public LinkDto( Link source, SceneTreatmentDto[]? treatments )
    {
        AttachmentType = source.SourceType.ToString();
        PgLn = source.PageLine.PgLn;
        Line = source.Line;
        Page = source.Page;
        // When the link has no attributes object, these flags and IsTuned stay null instead of
        // taking a "no" value.
        SplitScreen = source.Attributes?.IsSplitScreen.ToYesNo();
        HideVideo = source.Attributes?.HideVideo.ToYesNo();
        HideText = source.Attributes?.HideText.ToYesNo();
        // HideLink comes from whether an attachment exists, not from the link attributes.
        HideLink = (source.Attachment == null).ToYesNo();
        IsTuned = source.Attributes?.IsTuned.ToYesNo();
        VideoTime = source.Start;
        AttachmentMediaId = source.Attachment?.Barcode;
        AttachmentDatabaseId = source.Attachment?.DatabaseId.ToString();

        // Index is filled only for treatment links when a treatments array is supplied. It holds
        // the position of the treatment whose AutoId matches the attachment's, so a match at the
        // third entry gives "2"; with no match it stays null.
        if ( treatments == null || source.SourceType != MediaType.Treatment ) return;
        var ixTreatment = treatments.FirstOrDefault( i => i.AutoId == source.Attachment?.AutoId );
        if ( ixTreatment != null ) Index = treatments.IndexOf( ixTreatment ).ToString();
    } // ctor()


    [XmlAttribute( "sourceXmlIndex" )] public string? Index { get; set; }

    [XmlAttribute( "sourceType" )] public string? AttachmentType { get; set; }

    [XmlAttribute( "pgLN" )] public int PgLn { get; set; }

    [XmlAttribute( "line" )] public int Line { get; set; }

    [XmlAttribute( "page" )] public int Page { get; set; }

    [XmlAttribute( "splitScreen" )] public string? SplitScreen { get; set; }

    [XmlAttribute( "hideVideo" )] public string? HideVideo { get; set; }

    [XmlAttribute( "hideText" )] public string? HideText { get; set; }

    [XmlAttribute( "hideLink" )] public string? HideLink { get; set; }

    [XmlAttribute( "isTuned" )] public string? IsTuned { get; set; }

    [XmlAttribute( "videoPos" )] public double VideoTime { get; set; }

    [XmlAttribute( "srcMediaID" )] public string? AttachmentMediaId { get; set; }

    [XmlAttribute( "sourceDbID" )] public string? AttachmentDatabaseId { get; set; }
} // class LinkDto
