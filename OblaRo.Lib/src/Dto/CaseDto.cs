/*
 * Carries a case's name, id, version and brief name as XML attributes, with Id stored as DbId and
 * Version as Ver.
 */
using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto;

public class CaseDto : DataTransferObject<CaseProperties>
{
    public CaseDto()
    { }


    public CaseDto( CaseProperties source )
    {
        Name = source.Name;
        DbId = source.Id;
        Ver = source.Version;
        BriefName = source.BriefName;
    }


    /// <summary>
    /// All four values are copied without checks, so an attribute missing from the document
    /// overwrites the destination with null.
    /// </summary>
    public override void CopyTo( CaseProperties destination, bool deepCopy = false )
    {
        destination.Name = Name;
        destination.Id = DbId;
        destination.Version = Ver;
        destination.BriefName = BriefName;
    }


    [XmlAttribute]
    public string? Name { get; set; }

    [XmlAttribute]
    public string? DbId { get; set; }

    [XmlAttribute]
    public string? Ver { get; set; }

    [XmlAttribute]
    public string? BriefName { get; set; }
} // class CaseDto
