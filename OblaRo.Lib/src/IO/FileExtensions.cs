/*
 * Declares enums for file types and for how output filenames combine a record's barcode and name.
 */
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.IO
{
    public enum FileExtension
    {
        None = 0,
        Csv,
        Edl,
        Txt,
        Xml,
        Other,
    }

    public enum OutputFilenameFormat
    {
        Unknown = 0,
        Id,
        IdName,
        Name
    }
}
