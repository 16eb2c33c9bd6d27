/*
 * XML serialization shapes for a run-report file. The root "oblaRo" holds Report elements. Each
 * report holds highlighters and presentations, and each presentation holds scenes, times and
 * exhibits, with every scene holding its transcript lines. Nearly every value is kept as raw
 * attribute text, so reading a file does no parsing or range checks. The exceptions are the
 * highlighter number, converted through XmlConvert, and the scene highlighter, which is an int.
 * Every type keeps a public parameterless constructor because XmlSerializer needs one to build
 * instances when reading.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Root of a run-report file. The element is named "oblaRo" whatever the class is called, and
    /// the base gets a null version.
    /// </summary>
    [XmlRoot("oblaRo")]
    public class DepoRunReportsDto : RootDto
    {
        public DepoRunReportsDto() : base((Version)null)
        {
        }

        /// <summary>
        /// XmlElement on an array writes each report as a "Report" element directly under the root,
        /// with no wrapper element around the set.
        /// </summary>
        [XmlElement("Report")]
        public DepoRunReportDto[] Reports { get; set; }
    }

    /// <summary>
    /// One report entry: its highlighter key and presentations as wrapped lists, plus output
    /// options carried as unparsed attribute strings.
    /// </summary>
    public class DepoRunReportDto : DataTransferObject
    {
        public DepoRunReportDto()
        {
        }

        /// <summary>
        /// With XmlArray and no XmlArrayItem, the items inside the "Highlighters" wrapper take
        /// their element name from the XmlType of the item class, here "Highlighter".
        /// </summary>
        [XmlArray("Highlighters")]
        public DepoRunReportHighlighterDto[] Highlighters { get; set; }

        /// <summary>
        /// The C# name and the XML name differ. Scripts is stored as a "Presentations" wrapper
        /// holding "Presentation" elements.
        /// </summary>
        [XmlArray("Presentations")]
        public DepoRunReportScriptDto[] Scripts { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("printColorKey")]
        public string PrintColorKey { get; set; }

        [XmlAttribute("includeCoverPage")]
        public string IncludeCoverPage { get; set; }

        [XmlAttribute("format")]
        public string Format { get; set; }

        [XmlAttribute("coverTitle")]
        public string CoverTitle { get; set; }

        [XmlAttribute("coverId")]
        public string CoverId { get; set; }

        [XmlAttribute("imageurl")]
        public string ImageUrl { get; set; }
    }

    [XmlType("Highlighter")]
    public class DepoRunReportHighlighterDto : DataTransferObject
    {
        public DepoRunReportHighlighterDto()
        {
        }

        /// <summary>
        /// Kept out of the XML directly so that a missing number can stay null rather than default
        /// to 0.
        /// </summary>
        [XmlIgnore]
        public int? Number { get; set; }

        /// <summary>
        /// Carries Number as the "number" attribute; the attribute is left out when Number is null.
        /// </summary>
        [XmlAttribute("number")]
        public string NumberText
        {
            // XmlConvert writes invariant text, for example 12 becomes "12", whatever the current
            // culture.
            get { return Number.HasValue ? XmlConvert.ToString(Number.Value) : null; }
            // A missing or empty attribute reads back as null. Text that is not an integer makes
            // XmlConvert.ToInt32 throw, so the whole deserialization fails.
            set { Number = string.IsNullOrEmpty(value) ? (int?)null : XmlConvert.ToInt32(value); }
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("color")]
        public string Color { get; set; }
    }

    [XmlType("Presentation")]
    public class DepoRunReportScriptDto : DataTransferObject
    {
        public DepoRunReportScriptDto()
        {
        }

        [XmlArray("Scenes")]
        public DepoRunReportSceneDto[] Scenes { get; set; }

        [XmlArray("Times")]
        public DepoRunReportTimeDto[] Times { get; set; }

        [XmlArray("Exhibits")]
        public DepoRunReportExhibitDto[] Exhibits { get; set; }

        [XmlAttribute("mediaid")]
        public string MediaId { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("deponent")]
        public string Deponent { get; set; }

        [XmlAttribute("maxLineLength")]
        public string MaxLineLength { get; set; }
    }

    [XmlType("Scene")]
    public class DepoRunReportSceneDto : DataTransferObject
    {
        public DepoRunReportSceneDto()
        {
        }

        [XmlArray("Lines")]
        public DepoRunReportLineDto[] Lines { get; set; }

        [XmlAttribute("barcode")]
        public string Barcode { get; set; }

        [XmlAttribute("source")]
        public string Source { get; set; }

        [XmlAttribute("designation")]
        public string Designation { get; set; }

        [XmlAttribute("duration")]
        public string Duration { get; set; }

        /// <summary>
        /// Typed int, unlike the string Highlighter on Time. A missing attribute leaves 0, and
        /// non-numeric text fails deserialization.
        /// </summary>
        [XmlAttribute("highlighter")]
        public int Highlighter { get; set; }
    }

    [XmlType("Line")]
    public class DepoRunReportLineDto : DataTransferObject
    {
        public DepoRunReportLineDto()
        {
        }

        [XmlAttribute("page")]
        public string Page { get; set; }

        /// <summary>
        /// The line number is read from the "number" attribute even though the property is called
        /// Line.
        /// </summary>
        [XmlAttribute("number")]
        public string Line { get; set; }

        [XmlAttribute("prefix")]
        public string Prefix { get; set; }

        [XmlAttribute("text")]
        public string Text { get; set; }

        [XmlAttribute("links")]
        public string Links { get; set; }
    }

    [XmlType("Time")]
    public class DepoRunReportTimeDto : DataTransferObject
    {
        public DepoRunReportTimeDto()
        {
        }

        [XmlAttribute("label")]
        public string Label { get; set; }

        [XmlAttribute("duration")]
        public string Duration { get; set; }

        [XmlAttribute("highlighter")]
        public string Highlighter { get; set; }
    }

    [XmlType("Exhibit")]
    public class DepoRunReportExhibitDto : DataTransferObject
    {
        public DepoRunReportExhibitDto()
        {
        }

        [XmlAttribute("barcode")]
        public string Barcode { get; set; }
    }
}
