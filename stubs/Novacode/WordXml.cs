// Stand-in for Novacode DocX (not served by the package registry).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Novacode
{
    /// <summary>WordprocessingML names and the child order the schema asks for.</summary>
    internal static class WordXml
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        private static readonly string[] RunPropertyOrder = { "rFonts", "b", "bCs", "i", "iCs", "color", "sz", "szCs", "highlight", "u" };
        private static readonly string[] ParagraphPropertyOrder = { "pStyle", "keepNext", "keepLines", "pageBreakBefore", "spacing", "ind", "jc" };
        private static readonly string[] CellPropertyOrder = { "tcW", "gridSpan", "vMerge", "tcBorders", "shd", "noWrap", "tcMar" };
        private static readonly string[] BorderOrder = { "top", "left", "bottom", "right" };
        private static readonly string[] TablePropertyOrder = { "tblStyle", "tblW", "jc", "tblInd", "tblBorders", "shd", "tblLayout", "tblCellMar", "tblLook" };

        /// <summary>Twentieths of a point, the unit of most WordprocessingML lengths.</summary>
        public static int Twips(double points) => (int)System.Math.Round(points * 20);

        /// <summary>Gets the properties element (pPr, rPr, tcPr...) of an element, adding it first if missing.</summary>
        public static XElement Properties(XElement element, string name)
        {
            var properties = element.Element(W + name);
            if (properties is null)
            {
                properties = new XElement(W + name);
                element.AddFirst(properties);
            }
            return properties;
        }

        /// <summary>Replaces the child <paramref name="name"/> of a properties element and keeps the schema's order.</summary>
        public static XElement SetChild(XElement properties, string name, params object[] attributes)
        {
            properties.Element(W + name)?.Remove();
            var child = new XElement(W + name, attributes);
            properties.Add(child);
            Sort(properties);
            return child;
        }

        public static void Sort(XElement properties)
        {
            var order = OrderOf(properties.Name.LocalName);
            if (order is null)
                return;
            var children = properties.Elements().OrderBy(e => Rank(order, e.Name.LocalName)).ToList();
            properties.RemoveNodes();
            properties.Add(children);
        }

        private static int Rank(string[] order, string name)
        {
            var index = System.Array.IndexOf(order, name);
            return index < 0 ? order.Length : index;
        }

        private static string[] OrderOf(string propertiesName)
        {
            switch (propertiesName)
            {
                case "rPr": return RunPropertyOrder;
                case "pPr": return ParagraphPropertyOrder;
                case "tcPr": return CellPropertyOrder;
                case "tcBorders": return BorderOrder;
                case "tcMar": return BorderOrder;
                case "tblPr": return TablePropertyOrder;
                default: return null;
            }
        }

        /// <summary>Runs holding <paramref name="text"/>: line breaks become w:br and tabs w:tab.</summary>
        public static IEnumerable<XElement> TextRuns(string text)
        {
            var run = new XElement(W + "r");
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                    run.Add(new XElement(W + "br"));
                var pieces = lines[i].Split('\t');
                for (var j = 0; j < pieces.Length; j++)
                {
                    if (j > 0)
                        run.Add(new XElement(W + "tab"));
                    if (pieces[j].Length > 0)
                        run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), pieces[j]));
                }
            }
            yield return run;
        }

        /// <summary>Moves each properties element of the tree to the front of its parent, where the schema wants it.</summary>
        public static void PutPropertiesFirst(XElement root)
        {
            foreach (var name in new[] { "pPr", "rPr", "tcPr", "trPr", "tblPr" })
            {
                foreach (var properties in root.Descendants(W + name).ToList())
                {
                    var parent = properties.Parent;
                    if (parent is null || parent.FirstNode == properties)
                        continue;
                    properties.Remove();
                    parent.AddFirst(properties);
                }
            }
        }
    }
}
