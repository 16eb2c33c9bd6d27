namespace OblaRo.Media;

/// <summary>
/// PDF format is unsupported (e.g. JPXDecode)
/// </summary>
public class PdfFormatUnsupportedException : PdfException
{
    public PdfFormatUnsupportedException(string message, Exception inner) : base(message, inner)
    {
    }

    public PdfFormatUnsupportedException(Exception inner) : base("Unsupported PDF format", inner)
    {
    }
}

/// <summary>
/// PDF has a password
/// </summary>
public class PdfEncryptionUnsupportedException : PdfException
{
    public PdfEncryptionUnsupportedException(string message, Exception inner) : base(message, inner)
    {
    }

    public PdfEncryptionUnsupportedException(Exception inner) : base("PDF is protected", inner)
    {
    }
}

/// <summary>
/// Something bad happened while reading the PDF
/// </summary>
public class PdfException : Exception
{
    public PdfException(string message, Exception inner) : base(message, inner)
    {
    }

    public PdfException(Exception inner) : base("An error reading PDF", inner)
    {
    }
}
