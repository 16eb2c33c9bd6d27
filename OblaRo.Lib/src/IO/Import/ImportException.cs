/*
 * Defines the base exception for import failures, tying each error to the IImport that raised it,
 * and a helper that turns any exception into ImportException entries in an error list. Path and
 * Filename are empty for imports that are not file-based, and ImportName then falls back to
 * DisplayName. The helper adds ImportExceptions as they are, unpacks one level of
 * AggregateException, and wraps everything else with the source import.
 */
using System;
using OblaRo.Collections;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Represents error(s) that occur during a import.
    /// </summary>
    /// <seealso cref="Exception" />
    public class ImportException : Exception, IFileStatus
    {
        public ImportException(string message, IImport import) : base(message)
        {
            Import = import;
        }

        public ImportException(string message, IImport import, Exception innerException)
            : base(message, innerException)
        {
            Import = import;
        }

        /// <summary>
        /// Copies the inner exception's message, so Summary shows the underlying error text.
        /// </summary>
        public ImportException(IImport import, Exception innerException)
            : base(innerException.Message, innerException)
        {
            Import = import;
        }

        public virtual string Summary
        {
            // The double tab leaves an empty middle column, which TextImportException fills with
            // the line number.
            get { return ImportName + "\t\t" + Message; }
        }

        public IImport Import { get; }

        public string Path
        {
            get { return (Import as IFileImport)?.Path ?? string.Empty; }
        }

        public string Filename
        {
            get { return (Import as IFileImport)?.Filename ?? string.Empty; }
        }

        public string ImportName
        {
            get { return (Import as IFileImport)?.Filename ?? Import.DisplayName; }
        }
    }

    public static class ImportExceptionExtensions
    {
        /// <summary>
        /// Extension method for adding import exceptions to a list of errors.
        /// </summary>
        /// <param name="errors">The list of errors.</param>
        /// <param name="ex">The exception.</param>
        /// <param name="source">The import source that generated the exception.</param>
        /// <returns>The number of exceptions added to the list.</returns>
        public static int AddImportExceptions(this IIndexedList<Exception> errors, Exception ex, IImport source)
        {
            switch (ex)
            {
                case ImportException importEx:
                    errors.Add(importEx);
                    return 1;

                // The return value is the inner count, which matches the number of entries added.
                case AggregateException aggregateEx:
                    var count = aggregateEx.InnerExceptions.Count;

                    // Only one level is unpacked; a nested AggregateException is wrapped whole as
                    // a single entry.
                    errors.AddRange(aggregateEx.InnerExceptions.SelectToReadOnly(e => e as ImportException ?? new ImportException(source, e)));
                    return count;

                default:
                    if (ex != null)
                    {
                        errors.Add(new ImportException(source, ex));
                        return 1;
                    }
                    else
                    {
                        // A null exception is reported through Guard instead of being added to the
                        // list.
                        Guard.ThrowUnexpected(nameof(AddImportExceptions));
                        return 0;
                    }
            }
        }
    }
}
