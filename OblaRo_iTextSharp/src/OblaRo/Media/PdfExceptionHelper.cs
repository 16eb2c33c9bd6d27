/*
 * Turns an exception caught around iTextSharp calls into this library's PDF exception types,
 * rethrowing missing-file errors unchanged.
 */
using iTextSharp.text.exceptions;
using UnsupportedEncryptionPdfException = iTextSharp.text.pdf.BadPasswordException;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Media;

[ExcludeFromCodeCoverage]
public static class PdfExceptionHelper
{
    public static void HandleException(Exception ex)
    {
        // Always throws and never returns: password errors become
        // PdfEncryptionUnsupportedException, unsupported-format errors
        // PdfFormatUnsupportedException, and anything else is wrapped in PdfException.
        throw ex switch
        {
            FileNotFoundException fnfEx => fnfEx,
            UnsupportedEncryptionPdfException uepEx => new PdfEncryptionUnsupportedException(uepEx),
            UnsupportedPdfException upEx => new PdfFormatUnsupportedException(upEx),
            _ => new PdfException(ex)
        };
    }
}
