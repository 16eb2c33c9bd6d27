/*
 * Holds a designation's page-line range, video times, flags and links on top of the deposition
 * lines it inherits, and converts it to and from legacy report XML. SetText fills the lines,
 * SetExtents derives the range and times from them, and SetNameFromExtents builds the name from
 * that range, so they are called in that order. ToXmlNode writes the base deposition element,
 * wraps the lines in a video element when there are no videos, then appends the designation
 * element with its attributes and link children. XPLoad reads the same file back: the deposition
 * part first, then the designation node found under it.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace OblaRo.Reporting
{
    /// <summary>
    /// A designation as legacy report XML: a deposition excerpt (its lines, under one video) with
    /// the designated range, times, highlighter and links. It is saved as a deposition file whose
    /// deposition node holds a designation node, and read back through <see cref="XPLoad"/>.
    /// </summary>
    public class COCXmlDesignation : COCXmlDeposition
    {
        /// <summary>
        /// Public because XPLoad finds the node by the path root/deposition/designation, with this
        /// name as the last step.
        /// </summary>
        public const string XML_ELEMENT_DESIGNATION = "designation";
        private const string XML_ATTRIBUTE_DESIGNATION_NAME = "name";
        private const string XML_ATTRIBUTE_DESIGNATION_VIDEO = "videoID";
        private const string XML_ATTRIBUTE_DESIGNATION_MEDIA = "mediaID";
        private const string XML_ATTRIBUTE_DESIGNATION_HIGHLIGHTER = "highlighter";
        private const string XML_ATTRIBUTE_DESIGNATION_FIRST_PGLN = "firstPGLN";
        private const string XML_ATTRIBUTE_DESIGNATION_LAST_PGLN = "lastPGLN";
        private const string XML_ATTRIBUTE_DESIGNATION_START_TIME = "startTime";
        private const string XML_ATTRIBUTE_DESIGNATION_STOP_TIME = "stopTime";
        private const string XML_ATTRIBUTE_DESIGNATION_START_TUNED = "startTuned";
        private const string XML_ATTRIBUTE_DESIGNATION_STOP_TUNED = "stopTuned";
        private const string XML_ATTRIBUTE_DESIGNATION_HAS_TEXT = "hasText";
        private const string XML_ATTRIBUTE_DESIGNATION_SCROLL_TEXT = "scrollText";
        private const string XML_ATTRIBUTE_DESIGNATION_NO_SCENE = "noScene";

        public COCXmlDesignation()
        {
            Links.Comparer = new COCXmlComparer();
            Links.KeepSorted = false;
        }

        public string Name { get; set; } = "";

        /// <summary>
        /// The video (segment) the designated lines play from.
        /// </summary>
        public string VideoID { get; set; } = "0";

        /// <summary>
        /// The media ID of the deposition.
        /// </summary>
        public string MediaID { get; set; } = "";

        /// <summary>
        /// Written as an integer attribute and read back with ReadInt, so a missing or unparsable
        /// value loads as 0.
        /// </summary>
        public int Highlighter { get; set; }

        /// <summary>
        /// SetExtents sets this to the smallest line PGLN, and LastPGLN to the largest.
        /// </summary>
        public long FirstPGLN { get; set; }

        public long LastPGLN { get; set; }

        /// <summary>
        /// Seconds into the video.
        /// </summary>
        public double StartTime { get; set; }

        /// <summary>
        /// When this is not above StartTime, GetDuration gives 0 and GetSynchronized gives false;
        /// for example start 10 and stop 8 gives a duration of 0, not -2.
        /// </summary>
        public double StopTime { get; set; }

        public bool StartTuned { get; set; }

        public bool StopTuned { get; set; }

        public bool HasText { get; set; }

        public bool ScrollText { get; set; }

        public bool NoScene { get; set; }

        /// <summary>
        /// Replaced as a whole by XPLoad and written as the child elements of the designation
        /// element.
        /// </summary>
        public COCXmlLinks Links { get; } = new COCXmlLinks();

        /// <summary>
        /// The designated time in seconds.
        /// </summary>
        public double GetDuration() => Math.Max(0.0, StopTime - StartTime);

        /// <summary>
        /// True when the designation has a time span; with <paramref name="bAllLines"/> every one of
        /// its lines must also be synchronized to the video.
        /// </summary>
        public bool GetSynchronized(bool bAllLines)
        {
            if (StopTime <= StartTime)
            {
                return false;
            }

            // All is true on an empty sequence, so with no lines and a valid span this returns
            // true even when bAllLines is set.
            return !bAllLines || Transcript.Cast<COCXmlDepoLine>().All(l => l.IsSynched);
        }

        /// <summary>
        /// Replaces the lines with the given transcript lines.
        /// </summary>
        public void SetText(IReadOnlyArray<TranscriptLine> lines)
        {
            // The old lines are dropped first, so an empty array leaves no lines, and SetExtents
            // then keeps the range and times as they were.
            Transcript.Clear();
            foreach (var line in lines)
            {
                Transcript.Add(new COCXmlDepoLine(line));
            }

            Transcript.Sort();
        }

        /// <summary>
        /// Takes the page-line range from the first and last lines, and the times from the first
        /// line's start and the last line's stop.
        /// </summary>
        public void SetExtents()
        {
            // Copied once so the Min, Max, First and Last passes below all read the same snapshot.
            var lines = Transcript.Cast<COCXmlDepoLine>().ToList();
            if (lines.Count == 0)
            {
                return;
            }

            FirstPGLN = lines.Min(l => l.PGLN);
            LastPGLN = lines.Max(l => l.PGLN);
            // Example: lines with PGLN 40, 41, 42, VideoStart 10, 12, 15 and VideoStop 12, 15, 19
            // give range 40 to 42, start 10 and stop 19; when several lines share the first PGLN
            // the earliest in order gives the start, and when several share the last PGLN the
            // latest gives the stop.
            StartTime = lines.First(l => l.PGLN == FirstPGLN).VideoStart;
            StopTime = lines.Last(l => l.PGLN == LastPGLN).VideoStop;
        }

        /// <summary>
        /// A name like "Smith 12:3 - 14:20", from the deponent and the page-line range.
        /// </summary>
        public void SetNameFromExtents(COCXmlDeposition xmlDeposition)
        {
            // Reads the current FirstPGLN and LastPGLN, so SetExtents must run first for the name
            // to match the lines.
            var range = $"{COCHelper.PGLNToString(FirstPGLN)} - {COCHelper.PGLNToString(LastPGLN)}";
            var deponent = xmlDeposition?.DeponentName ?? "";
            // A null deposition or an empty deponent name gives the range alone.
            Name = deponent.Length > 0 ? deponent + " " + range : range;
        }

        /// <summary>
        /// Hides the base Clear rather than overriding it, so a call through a base-typed reference
        /// leaves the designation fields and links untouched.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            Links.Clear();
            Name = "";
            VideoID = "0";
            MediaID = "";
            Highlighter = 0;
            FirstPGLN = 0;
            LastPGLN = 0;
            StartTime = 0;
            StopTime = 0;
            StartTuned = false;
            StopTuned = false;
            HasText = false;
            ScrollText = false;
            NoScene = false;
        }

        /// <summary>
        /// Loads the deposition part (its lines) and then the designation node with its links.
        /// </summary>
        public new bool XPLoad(string strFileSpec, bool bVideos, bool bTranscript)
        {
            // The deposition part must load first; if it fails, no designation field is changed.
            if (!base.XPLoad(strFileSpec, bVideos, bTranscript))
            {
                return false;
            }

            try
            {
                var document = new XPathDocument(strFileSpec);
                var navigator = document.CreateNavigator();
                // Without a designation node the load fails even though the deposition part has
                // already been read.
                var node = navigator.SelectSingleNode($"{XML_ROOT_NAME_DEPOSITION}/{XML_ELEMENT_DEPOSITION}/{XML_ELEMENT_DESIGNATION}");
                if (node == null)
                {
                    return false;
                }

                Name = node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_NAME, "");
                // A missing string attribute reads as an empty string, so a missing video ID loads
                // as "" rather than the default "0".
                VideoID = node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_VIDEO, "");
                MediaID = node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_MEDIA, "");
                Highlighter = ReadInt(node, XML_ATTRIBUTE_DESIGNATION_HIGHLIGHTER);
                FirstPGLN = ReadLong(node, XML_ATTRIBUTE_DESIGNATION_FIRST_PGLN);
                LastPGLN = ReadLong(node, XML_ATTRIBUTE_DESIGNATION_LAST_PGLN);
                StartTime = ReadDouble(node, XML_ATTRIBUTE_DESIGNATION_START_TIME);
                StopTime = ReadDouble(node, XML_ATTRIBUTE_DESIGNATION_STOP_TIME);
                // AsBool reads only "true", "yes" or "1" as true; a missing attribute is false.
                StartTuned = AsBool(node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_START_TUNED, ""));
                StopTuned = AsBool(node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_STOP_TUNED, ""));
                HasText = AsBool(node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_HAS_TEXT, ""));
                ScrollText = AsBool(node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_SCROLL_TEXT, ""));
                NoScene = AsBool(node.GetAttribute(XML_ATTRIBUTE_DESIGNATION_NO_SCENE, ""));

                // Links are cleared before reading, and a link whose SetProperties returns false
                // is skipped rather than failing the load.
                Links.Clear();
                var links = node.Select(COCXmlLink.XML_ELEMENT_LINK);
                while (links.MoveNext())
                {
                    var link = new COCXmlLink();
                    if (link.SetProperties(links.Current))
                    {
                        Links.Add(link);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Fields assigned before the exception keep their new values; the load only
                // reports false.
                Log.Handle(e, LogAspect.IO_Export);
                return false;
            }
        }

        /// <summary>
        /// The deposition element, holding the lines under one video element and the designation
        /// element with its links.
        /// </summary>
        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            if (base.ToXmlNode(xmlDocument, strName) is not XmlElement depositionElement)
            {
                return null;
            }

            // A video element carrying VideoID is built only when there are lines and Videos is
            // null or empty; otherwise no extra video element is added here.
            if (Transcript.Count > 0 && (Videos == null || Videos.Count == 0))
            {
                var video = new COCXmlDepoVideo { ID = VideoID };
                foreach (COCXmlDepoLine line in Transcript)
                {
                    video.Transcript.Add(line);
                }

                if (video.ToXmlNode(xmlDocument) is XmlNode videoNode)
                {
                    depositionElement.AppendChild(videoNode);
                }
            }

            // AddAttribute writes bools as "true" or "false", doubles through XmlConvert and the
            // integer values in the invariant culture, matching the invariant parsing of the Read
            // helpers.
            var designationElement = xmlDocument.CreateElement(XML_ELEMENT_DESIGNATION);
            if (!AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_NAME, Name) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_VIDEO, VideoID) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_MEDIA, MediaID) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_HIGHLIGHTER, Highlighter) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_FIRST_PGLN, FirstPGLN) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_LAST_PGLN, LastPGLN) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_START_TIME, StartTime) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_STOP_TIME, StopTime) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_START_TUNED, StartTuned) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_STOP_TUNED, StopTuned) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_HAS_TEXT, HasText) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_SCROLL_TEXT, ScrollText) ||
                !AddAttribute(designationElement, XML_ATTRIBUTE_DESIGNATION_NO_SCENE, NoScene))
            {
                return null;
            }

            // A link whose ToXmlNode returns null is left out rather than failing the whole
            // element.
            foreach (COCXmlLink link in Links)
            {
                if (link.ToXmlNode(xmlDocument) is XmlNode linkNode)
                {
                    designationElement.AppendChild(linkNode);
                }
            }

            // Appended after any video element, so the designation is the last child of the
            // deposition element.
            depositionElement.AppendChild(designationElement);
            return depositionElement;
        }

        /// <summary>
        /// Missing or unparsable text gives 0, read in the invariant culture to match how
        /// AddAttribute writes it.
        /// </summary>
        private static int ReadInt(XPathNavigator node, string name)
            => int.TryParse(node.GetAttribute(name, ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        private static long ReadLong(XPathNavigator node, string name)
            => long.TryParse(node.GetAttribute(name, ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent, but no thousands
        /// separators.
        /// </summary>
        private static double ReadDouble(XPathNavigator node, string name)
            => double.TryParse(node.GetAttribute(name, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
