/*
 * Exception for PDF rasterizing failures that can carry the URI involved. The two-argument
 * constructor stores an empty URI, which HasUri reports as absent.
 */
using System;

namespace OblaRo.Media
{
    public class PdfRasterizerException : Exception
    {
        public PdfRasterizerException(string message, Exception? innerException)
            : this(message, string.Empty, innerException)
        {
        }

        public PdfRasterizerException(string message, string uri, Exception?
            innerException)
            : base(message, innerException)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool HasUri => !string.IsNullOrWhiteSpace(Uri);
    }
}
