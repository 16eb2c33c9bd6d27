// Stand-in for Novacode DocX (not served by the package registry).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using static Novacode.WordXml;

namespace Novacode
{
    /// <summary>
    /// A Word document of one section, built as WordprocessingML and written as a .docx package
    /// to the stream it was created on.
    /// </summary>
    public class DocX : IDisposable
    {
        private Stream _stream;
        private readonly XElement _body = new XElement(W + "body");

        private DocX(Stream stream)
        {
            _stream = stream;
            PageLayout = new PageLayout(this);
        }

        /// <summary>Creates an empty document to be saved to <paramref name="stream"/>.</summary>
        public static DocX Create(Stream stream, DocumentTypes documentType) => new DocX(stream);

        public PageLayout PageLayout { get; }

        /// <summary>Gets or sets the page width in points (letter paper by default).</summary>
        public float PageWidth { get; set; } = 612f;

        /// <summary>Gets or sets the page height in points.</summary>
        public float PageHeight { get; set; } = 792f;

        /// <summary>Gets or sets whether the first page has its own footer.</summary>
        public bool DifferentFirstPage { get; set; }

        /// <summary>Gets the footers, once <see cref="AddFooters"/> has added them.</summary>
        public Footers Footers { get; private set; }

        internal Orientation PageOrientation { get; set; } = Orientation.Portrait;

        /// <summary>Adds a paragraph at the end of the document.</summary>
        public Paragraph InsertParagraph(string text = "")
        {
            var paragraph = Paragraph.Create(text);
            _body.Add(paragraph.Xml);
            return paragraph;
        }

        /// <summary>Adds a table of empty cells at the end of the document.</summary>
        public Table InsertTable(int rowCount, int columnCount)
        {
            var table = new Table(rowCount, columnCount);
            _body.Add(table.Xml);
            return table;
        }

        /// <summary>Adds the footers of odd pages and of the first page, each an empty paragraph.</summary>
        public void AddFooters()
        {
            Footers = new Footers();
        }

        /// <summary>Writes the document as a .docx package to its stream.</summary>
        public void Save()
        {
            if (_stream is null)
                throw new ObjectDisposedException(nameof(DocX));

            var body = new XElement(_body);
            // Word wants a paragraph after a table that ends the body.
            if (body.Elements().LastOrDefault()?.Name == W + "tbl")
                body.Add(new XElement(W + "p"));

            var section = new XElement(W + "sectPr");
            _stream.SetLength(0);
            using (var package = WordprocessingDocument.Create(_stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = package.AddMainDocumentPart();
                if (Footers is not null)
                {
                    section.Add(FooterReference(main, "default", Footers.odd));
                    section.Add(FooterReference(main, "first", Footers.first));
                }
                var size = new XElement(W + "pgSz", new XAttribute(W + "w", Twips(PageWidth)), new XAttribute(W + "h", Twips(PageHeight)));
                if (PageOrientation == Orientation.Landscape)
                    size.Add(new XAttribute(W + "orient", "landscape"));
                section.Add(size,
                    new XElement(W + "pgMar", new XAttribute(W + "top", 1440), new XAttribute(W + "right", 1440), new XAttribute(W + "bottom", 1440),
                        new XAttribute(W + "left", 1440), new XAttribute(W + "header", 720), new XAttribute(W + "footer", 720), new XAttribute(W + "gutter", 0)));
                if (DifferentFirstPage)
                    section.Add(new XElement(W + "titlePg"));
                body.Add(section);

                WritePart(main, new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), body));
            }
            _stream.Flush();
        }

        public void Dispose()
        {
            _stream = null;
        }

        private static XElement FooterReference(MainDocumentPart main, string type, Footer footer)
        {
            var part = main.AddNewPart<FooterPart>();
            WritePart(part, footer.Xml);
            return new XElement(W + "footerReference", new XAttribute(W + "type", type), new XAttribute(R + "id", main.GetIdOfPart(part)));
        }

        private static void WritePart(OpenXmlPart part, XElement root)
        {
            var copy = new XElement(root);
            PutPropertiesFirst(copy);
            using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"), copy).Save(stream);
        }
    }

    /// <summary>The footers of a document's section.</summary>
    public class Footers
    {
        internal Footers()
        {
        }

        /// <summary>The footer of odd pages (of every page but the first when it differs).</summary>
        public Footer odd { get; } = new Footer();

        /// <summary>The footer of the first page.</summary>
        public Footer first { get; } = new Footer();
    }

    /// <summary>A footer (w:ftr).</summary>
    public class Footer
    {
        internal Footer()
        {
        }

        /// <summary>Gets the footer's WordprocessingML, an empty paragraph to begin with.</summary>
        public XElement Xml { get; } = new XElement(W + "ftr", new XAttribute(XNamespace.Xmlns + "w", W), new XElement(W + "p"));
    }
}
