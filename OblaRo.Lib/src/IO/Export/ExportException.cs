using System;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// A general exception for errors occurring while trying to export something.
    /// Exposes some commonly used properties to make it easier to generate log/error reports about the error.
    /// </summary>
    public class ExportException : Exception
    {
        public ExportException(String message, IFile file) : base(message)
        {
            File = file;
        }


        public ExportException(String message, IFile file, Exception innerException) : base(message, innerException)
        {
            File = file;
        }


        public ExportException(String message, Exception innerException) : base(message, innerException)
        {
        }


        public ExportException(String message) : base(message)
        {
        }

        /// <summary>
        /// The message is read from innerException, so innerException must not be null here.
        /// </summary>
        public ExportException(IFile file, Exception innerException) : base(innerException.Message, innerException)
        {
            File = file;
        }


        /// <summary>
        /// Virtual so derived exceptions can add their own detail to log lines.
        /// </summary>
        public virtual String Summary
        {
            get
            {
                // Message and file are separated by a tab. File is null when a constructor without
                // a file was used, which leaves the part after the tab empty.
                return $"{this.Message}\t{File}";
            }
        }


        /// <summary>
        /// If the error involves a specific file that is known, may be provided here.
        /// </summary>
        public IFile File { get; }
    }
}
