using OblaRo.Collections;
using System;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// An import of media records, made by a file import for the media it names; once run it is
    /// its own result.
    /// </summary>
    public interface IMediaImport : IImport, IMediaImportResult
    {
        /// <summary>
        /// The file import the media came from.
        /// </summary>
        IFileImport File { get; }

        /// <summary>
        /// Failures of single sources, collected instead of thrown.
        /// </summary>
        IReadOnlyArray<Exception> Errors { get; }
    }
}
