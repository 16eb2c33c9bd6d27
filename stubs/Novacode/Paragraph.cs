// Stand-in for Novacode DocX (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode
{
    /// <summary>
    /// A paragraph (w:p). Formatting calls apply to the text added last: the paragraph's own text
    /// when it was inserted with text, else the text of the last Append or AppendLine.
    /// </summary>
    public class Paragraph
    {
        private List<XElement> _lastRuns;

        internal Paragraph(XElement xml)
        {
            Xml = xml;
            _lastRuns = xml.Elements(W + "r").ToList();
        }

        internal static Paragraph Create(string text)
        {
            var paragraph = new Paragraph(new XElement(W + "p"));
            if (!string.IsNullOrEmpty(text))
                paragraph.Append(text);
            return paragraph;
        }

        /// <summary>Gets the paragraph's WordprocessingML.</summary>
        public XElement Xml { get; }

        public Alignment Alignment
        {
            get => Enum.TryParse(Xml.Element(W + "pPr")?.Element(W + "jc")?.Attribute(W + "val")?.Value, out Alignment value) ? value : Alignment.left;
            set => SetChild(Properties(Xml, "pPr"), "jc", new XAttribute(W + "val", value.ToString()));
        }

        /// <summary>Appends text to the paragraph; later formatting calls apply to it.</summary>
        public Paragraph Append(string text)
        {
            _lastRuns = TextRuns(text).ToList();
            Xml.Add(_lastRuns);
            return this;
        }

        /// <summary>Appends text followed by a line break.</summary>
        public Paragraph AppendLine(string text) => Append(text + "\n");

        public Paragraph Bold() => Format("b");

        /// <summary>Sets the colour of the text added last.</summary>
        public Paragraph Color(int red, int green, int blue) =>
            Format("color", new XAttribute(W + "val", $"{red:X2}{green:X2}{blue:X2}"));

        /// <summary>Sets the size, in points, of the text added last.</summary>
        public Paragraph FontSize(double size)
        {
            var halfPoints = ((int)Math.Round(size * 2)).ToString();
            Format("sz", new XAttribute(W + "val", halfPoints));
            return Format("szCs", new XAttribute(W + "val", halfPoints));
        }

        public Paragraph UnderlineStyle(UnderlineStyle style) =>
            SetUnderline("val", style == Novacode.UnderlineStyle.singleLine ? "single" : style.ToString());

        public Paragraph UnderlineColor(System.Drawing.Color color) =>
            SetUnderline("color", $"{color.R:X2}{color.G:X2}{color.B:X2}");

        /// <summary>Sets the space, in points, above the paragraph.</summary>
        public Paragraph SpacingBefore(double points)
        {
            var properties = Properties(Xml, "pPr");
            var spacing = properties.Element(W + "spacing") ?? SetChild(properties, "spacing");
            spacing.SetAttributeValue(W + "before", Twips(points));
            return this;
        }

        /// <summary>Keeps the paragraph's lines on one page.</summary>
        public Paragraph KeepLinesTogether(bool keep)
        {
            SetChild(Properties(Xml, "pPr"), "keepLines", new XAttribute(W + "val", keep ? "1" : "0"));
            return this;
        }

        /// <summary>
        /// Removes the paragraph from its document. The stand-in writes no revision marks, so a
        /// tracked removal removes the paragraph too.
        /// </summary>
        public void Remove(bool trackChanges)
        {
            Xml.Remove();
        }

        private Paragraph SetUnderline(string attribute, string value)
        {
            foreach (var run in _lastRuns)
            {
                var properties = Properties(run, "rPr");
                var underline = properties.Element(W + "u") ?? SetChild(properties, "u", new XAttribute(W + "val", "single"));
                underline.SetAttributeValue(W + attribute, value);
            }
            return this;
        }

        private Paragraph Format(string name, params object[] attributes)
        {
            foreach (var run in _lastRuns)
                SetChild(Properties(run, "rPr"), name, attributes);
            return this;
        }
    }
}
