using System;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Represents error(s) that occur during a file import.
    /// </summary>
    /// <seealso cref="FileImportException" />
    public class FileImportFormatException : FileImportException
    {
        public FileImportFormatException(IFileImport file)
            : base("Invalid file format.", file)
        {

        }
    }

    /// <summary>
    /// Represents error(s) that occur during a text file import.
    /// </summary>
    /// <seealso cref="FileImportException" />
    public class TextImportException : FileImportException
    {
        /// <summary>
        /// Uses a default message that holds the line number.
        /// </summary>
        public TextImportException(int lineNumber, IFileImport file)
            : this($"Error importing line {lineNumber}.", lineNumber, file)
        { }

        public TextImportException(string message, int lineNumber, IFileImport file)
            : base(message, file)
        {
            LineNumber = lineNumber;
        }

        /// <summary>
        /// The message comes from the inner exception, and the line is kept for the summary.
        /// </summary>
        public TextImportException(int lineNumber, IFileImport file, Exception innerException)
            : base(file, innerException)
        {
            LineNumber = lineNumber;
        }

        public override string Summary
        {
            // Tab-separated filename, line and message, laid out like the base summary so the
            // columns line up in an error list.
            get { return $"{Import.Filename}\t{LineNumber}\t{Message}"; }
        }

        public int LineNumber { get; }
    }

    /// <summary>
    /// Represents error(s) that occur during a file import.
    /// </summary>
    /// <seealso cref="ImportException" />
    public class FileImportException : ImportException
    {
        public FileImportException(string message, IFileImport file)
            : base(message, file)
        { }

        public FileImportException(string message, IFileImport file, Exception innerException)
            : base(message, file, innerException)
        { }

        public FileImportException(IFileImport file, Exception innerException)
            : base(file, innerException)
        {

        }
        /// <summary>
        /// Hides the base property with the file-typed import. The cast holds because every
        /// constructor here takes an IFileImport.
        /// </summary>
        public new IFileImport Import => (IFileImport)base.Import;
    }
}
