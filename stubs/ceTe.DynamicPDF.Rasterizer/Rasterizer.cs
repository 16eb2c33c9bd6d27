// Stand-in for the DynamicPDF Rasterizer (ceTe.DynamicPDF.Rasterizer, not served by the package registry).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PDFtoImage;

namespace ceTe.DynamicPDF.Rasterizer
{
    /// <summary>A PDF to render: a file, or a stream its caller keeps (and disposes).</summary>
    public class InputPdf : IDisposable
    {
        private readonly bool _ownsStream;

        public InputPdf(string filePath)
            : this(File.OpenRead(filePath), true)
        {
        }

        public InputPdf(Stream stream)
            : this(stream, false)
        {
        }

        private InputPdf(Stream stream, bool ownsStream)
        {
            Stream = stream;
            _ownsStream = ownsStream;
        }

        internal Stream Stream { get; }

        public void Dispose()
        {
            if (_ownsStream)
                Stream.Dispose();
        }
    }

    /// <summary>The format of rendered images.</summary>
    public abstract class ImageFormat
    {
    }

    /// <summary>The colours of a PNG image.</summary>
    public enum PngColorFormat
    {
        Rgb,
    }

    /// <summary>PNG images.</summary>
    public class PngImageFormat : ImageFormat
    {
        public PngImageFormat(PngColorFormat colorFormat)
        {
            ColorFormat = colorFormat;
        }

        public PngColorFormat ColorFormat { get; }
    }

    /// <summary>The unit of image sizes.</summary>
    public enum UnitType
    {
        Pixel,
    }

    /// <summary>The size of rendered images.</summary>
    public abstract class ImageSize
    {
        internal abstract RenderOptions ToRenderOptions(SizeF pageSize);
    }

    /// <summary>A box a page's image fits in, keeping the page's aspect ratio.</summary>
    public class MaxImageSize : ImageSize
    {
        public MaxImageSize(float maxWidth, float maxHeight, UnitType unit)
        {
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            Unit = unit;
        }

        public float MaxWidth { get; }

        public float MaxHeight { get; }

        public UnitType Unit { get; }

        /// <summary>
        /// The side that meets the box first is given; the other follows the page's aspect. The
        /// page's annotations (stamps among them) are drawn with it, as DynamicPDF draws them.
        /// </summary>
        internal override RenderOptions ToRenderOptions(SizeF pageSize) =>
            MaxWidth / pageSize.Width < MaxHeight / pageSize.Height
                ? new RenderOptions(Width: (int)Math.Round(MaxWidth), WithAnnotations: true, WithAspectRatio: true)
                : new RenderOptions(Height: (int)Math.Round(MaxHeight), WithAnnotations: true, WithAspectRatio: true);
    }

    /// <summary>Renders pages of a PDF, from a first page (numbered from 1), to images.</summary>
    public class PdfRasterizer : IDisposable
    {
        private readonly InputPdf _input;
        private readonly int _startPage;
        private readonly int _pageCount;

        public PdfRasterizer(InputPdf input, int startPage, int pageCount)
        {
            _input = input;
            _startPage = startPage;
            _pageCount = pageCount;
        }

        /// <summary>Renders the pages, each to one image.</summary>
        /// <exception cref="PdfRasterizerException">The PDF or one of its pages cannot be rendered.</exception>
        public byte[][] Draw(ImageFormat format, ImageSize size)
        {
            var images = new List<byte[]>();
            try
            {
                for (var page = _startPage; page < _startPage + _pageCount; page++)
                {
                    using (var image = new MemoryStream())
                    {
                        _input.Stream.Position = 0;
                        var pageSize = Conversion.GetPageSize(_input.Stream, page - 1, leaveOpen: true);
                        _input.Stream.Position = 0;
                        Conversion.SavePng(image, _input.Stream, page - 1, leaveOpen: true, options: size.ToRenderOptions(pageSize));
                        images.Add(image.ToArray());
                    }
                }
            }
            catch (Exception ex) when (!(ex is PdfRasterizerException))
            {
                throw new PdfRasterizerException($"Page {_startPage + images.Count} of the PDF could not be rendered: {ex.Message}", ex);
            }
            return images.ToArray();
        }

        public void Dispose()
        {
            _input.Dispose();
        }
    }

    /// <summary>An error met while rendering a PDF.</summary>
    public class PdfRasterizerException : Exception
    {
        public PdfRasterizerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
