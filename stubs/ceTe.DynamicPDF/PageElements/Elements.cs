// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using System;
using System.Linq;

namespace ceTe.DynamicPDF.PageElements
{
    /// <summary>One line of text in a box; text wider than the box runs on.</summary>
    public class Label : RotatingPageElement
    {
        public Label(string text, float x, float y, float width, float height, Font font, float fontSize, Color textColor)
            : this(text, x, y, width, height, font, fontSize, TextAlign.Left, textColor)
        {
        }

        public Label(string text, float x, float y, float width, float height, Font font, float fontSize, TextAlign align, Color textColor)
            : base(x, y, width, height)
        {
            Text = text;
            Font = font;
            FontSize = fontSize;
            Align = align;
            TextColor = textColor;
        }

        public string Text { get; set; }

        public Font Font { get; set; }

        public float FontSize { get; set; }

        public TextAlign Align { get; set; }

        public Color TextColor { get; set; }

        internal override void Draw(DrawContext context)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            var line = Text.Replace("\r\n", " ").Replace('\n', ' ');
            TextLayout.DrawLines(context, new[] { line }, Font ?? Font.Helvetica, FontSize, TextColor, Align, X, Y, Width);
        }
    }

    /// <summary>A rectangle with a border and a fill, its corners rounded by <see cref="CornerRadius"/>.</summary>
    public class Rectangle : RotatingPageElement
    {
        public Rectangle(float x, float y, float width, float height, Color borderColor, Color fillColor, float borderWidth, LineStyle borderStyle)
            : base(x, y, width, height)
        {
            BorderColor = borderColor;
            FillColor = fillColor;
            BorderWidth = borderWidth;
            BorderStyle = borderStyle;
        }

        public Color BorderColor { get; set; }

        public Color FillColor { get; set; }

        public float BorderWidth { get; set; }

        public LineStyle BorderStyle { get; set; }

        public float CornerRadius { get; set; }

        internal override void Draw(DrawContext context)
        {
            var content = context.Content;
            content.SaveState();
            var left = context.PdfX(X);
            var bottom = context.PdfY(Y + Height);
            if (CornerRadius > 0)
                content.RoundRectangle(left, bottom, Width, Height, Math.Min(CornerRadius, Math.Min(Width, Height) / 2));
            else
                content.Rectangle(left, bottom, Width, Height);

            var stroke = Shapes.SetStroke(content, BorderColor, BorderWidth, BorderStyle);
            if (FillColor is not null)
            {
                content.SetColorFill(FillColor.ToBaseColor());
                if (stroke) content.FillStroke(); else content.Fill();
            }
            else if (stroke)
            {
                content.Stroke();
            }
            else
            {
                content.NewPath();
            }
            content.RestoreState();
        }
    }

    /// <summary>
    /// A path of lines from a starting point, stroked and (when closed) filled. The stand-in has no
    /// sub-paths to add to it, so a path is its starting point alone, which encloses nothing.
    /// </summary>
    public class Path : PageElement
    {
        public Path(float x, float y, Color lineColor, Color fillColor, float lineWidth, LineStyle lineStyle, bool closePath)
        {
            X = x;
            Y = y;
            LineColor = lineColor;
            FillColor = fillColor;
            LineWidth = lineWidth;
            LineStyle = lineStyle;
            ClosePath = closePath;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public Color LineColor { get; set; }

        public Color FillColor { get; set; }

        public float LineWidth { get; set; }

        public LineStyle LineStyle { get; set; }

        public bool ClosePath { get; set; }

        internal override void Draw(DrawContext context)
        {
            var content = context.Content;
            content.SaveState();
            content.MoveTo(context.PdfX(X), context.PdfY(Y));
            if (ClosePath)
                content.ClosePath();
            var stroke = Shapes.SetStroke(content, LineColor, LineWidth, LineStyle);
            if (ClosePath && FillColor is not null)
            {
                content.SetColorFill(FillColor.ToBaseColor());
                if (stroke) content.FillStroke(); else content.Fill();
            }
            else if (stroke)
            {
                content.Stroke();
            }
            else
            {
                content.NewPath();
            }
            content.RestoreState();
        }
    }

    /// <summary>An image from a file, at its own size (72 dots an inch) unless its width and height are set.</summary>
    public class Image : RotatingPageElement
    {
        private readonly iTextSharp.text.Image _image;

        /// <exception cref="System.IO.IOException">The file cannot be read as an image.</exception>
        public Image(string filePath, float x, float y)
            : this(iTextSharp.text.Image.GetInstance(filePath), x, y)
        {
        }

        private Image(iTextSharp.text.Image image, float x, float y)
            : base(x, y, image.Width, image.Height)
        {
            _image = image;
        }

        internal override void Draw(DrawContext context)
        {
            var image = iTextSharp.text.Image.GetInstance(_image);
            image.ScaleAbsolute(Width, Height);
            image.SetAbsolutePosition(context.PdfX(X), context.PdfY(Y + Height));
            context.Content.AddImage(image);
        }
    }
}
