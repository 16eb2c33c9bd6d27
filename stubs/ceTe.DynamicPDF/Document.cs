// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ceTe.DynamicPDF.PageElements;
using iTextSharp.text.pdf;

namespace ceTe.DynamicPDF
{
    /// <summary>A PDF document: its pages and the template drawn behind the elements of each page.</summary>
    public class Document
    {
        /// <summary>Registers a licence key of the library. The stand-in draws the same with or without one.</summary>
        public static void AddLicense(string licenseKey)
        {
            LicenseKey = licenseKey;
        }

        internal static string LicenseKey { get; private set; }

        public PageList Pages { get; } = new PageList();

        /// <summary>Gets or sets the template whose elements are drawn on every page.</summary>
        public Template Template { get; set; }

        /// <summary>Writes the document as a PDF file.</summary>
        public void Draw(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                Draw(stream);
        }

        private void Draw(Stream stream)
        {
            var first = Pages.Count > 0 ? Pages[0] : new Page();
            var pdf = new iTextSharp.text.Document(first.Dimensions.ToRectangle(), 0, 0, 0, 0);
            var writer = PdfWriter.GetInstance(pdf, stream);
            writer.CloseStream = false;
            pdf.Open();
            var pages = Pages.Count > 0 ? (IEnumerable<Page>)Pages : new[] { first };
            var isFirst = true;
            foreach (var page in pages)
            {
                pdf.SetPageSize(page.Dimensions.ToRectangle());
                if (!isFirst)
                    pdf.NewPage();
                isFirst = false;
                writer.PageEmpty = false;

                var context = new DrawContext(writer.DirectContent, page.Dimensions);
                if (Template is not null)
                    context.DrawAll(Template.Elements);
                context.DrawAll(page.Elements);
            }
            pdf.Close();
        }
    }

    /// <summary>The pages of a document, in order.</summary>
    public class PageList : IEnumerable<Page>
    {
        private readonly List<Page> _pages = new List<Page>();

        public int Count => _pages.Count;

        public Page this[int index] => _pages[index];

        public void Add(Page page) => _pages.Add(page);

        public IEnumerator<Page> GetEnumerator() => _pages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A page: letter size, portrait, with 50-point margins; element positions start at the top left margin.</summary>
    public class Page
    {
        public Group Elements { get; } = new Group();

        internal PageDimensions Dimensions { get; } = new PageDimensions(612, 792, 50);
    }

    /// <summary>Elements drawn on every page of a document.</summary>
    public class Template
    {
        public Group Elements { get; } = new Group();
    }

    /// <summary>Page elements, drawn in the order added.</summary>
    public class Group : IEnumerable<PageElement>
    {
        private readonly List<PageElement> _elements = new List<PageElement>();

        public int Count => _elements.Count;

        public PageElement this[int index] => _elements[index];

        public void Add(PageElement element) => _elements.Add(element);

        public IEnumerator<PageElement> GetEnumerator() => _elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The size and margins, in points, of a page.</summary>
    internal sealed class PageDimensions
    {
        public PageDimensions(float width, float height, float margin)
        {
            Width = width;
            Height = height;
            Margin = margin;
        }

        public float Width { get; }

        public float Height { get; }

        public float Margin { get; }

        public iTextSharp.text.Rectangle ToRectangle() => new iTextSharp.text.Rectangle(Width, Height);
    }

    /// <summary>
    /// Draws page elements on a PDF page. Element coordinates run from the top left corner of the
    /// page's margins, downwards; PDF coordinates run from the page's bottom left corner, upwards.
    /// </summary>
    internal sealed class DrawContext
    {
        private readonly PageDimensions _dimensions;

        public DrawContext(PdfContentByte content, PageDimensions dimensions)
            : this(content, dimensions, 0, 0)
        {
        }

        private DrawContext(PdfContentByte content, PageDimensions dimensions, float offsetX, float offsetY)
        {
            Content = content;
            _dimensions = dimensions;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public PdfContentByte Content { get; }

        /// <summary>Gets where element coordinate 0 lies, from the top left margin corner.</summary>
        public float OffsetX { get; }

        public float OffsetY { get; }

        /// <summary>A context whose coordinates start at (x, y) of this one, for elements placed in a table cell.</summary>
        public DrawContext Offset(float x, float y) => new DrawContext(Content, _dimensions, OffsetX + x, OffsetY + y);

        public float PdfX(float x) => _dimensions.Margin + OffsetX + x;

        public float PdfY(float y) => _dimensions.Height - _dimensions.Margin - OffsetY - y;

        public void DrawAll(IEnumerable<PageElement> elements)
        {
            foreach (var element in elements)
                element.Draw(this);
        }
    }
}
