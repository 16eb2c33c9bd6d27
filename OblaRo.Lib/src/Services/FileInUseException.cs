/*
 * Signals, with a fixed message, that another operation holds the file.
 */
using System.IO;

namespace OblaRo.Services
{
    public class FileInUseException : IOException
    {
        public FileInUseException()
            : base("The file is in use by another operation.")
        { }
    }
}
