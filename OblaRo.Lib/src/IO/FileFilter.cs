using System.Linq;

namespace OblaRo.IO
{
    /// <summary>
    /// One entry of a file dialog filter: a description and the extensions it accepts, written as
    /// "Text files (*.txt)|*.txt". With no extensions it accepts all files.
    /// </summary>
    public class FileFilter : IFileFilter
    {
        /// <summary>
        /// The extension of the all-files entry: none, so no extension is added to a chosen name.
        /// </summary>
        public const string AllFilesExtension = "";

        /// <summary>
        /// Accepts all files.
        /// </summary>
        public static FileFilter AllFiles => new FileFilter();

        /// <summary>
        /// Accepts text files.
        /// </summary>
        public static FileFilter TextFiles => new FileFilter("Text files", ".txt");

        /// <summary>
        /// Accepts comma-separated values files.
        /// </summary>
        public static FileFilter CsvFiles => new FileFilter("CSV files", ".csv");

        /// <summary>
        /// A filter for all files.
        /// </summary>
        public FileFilter()
            : this("All files", AllFilesExtension)
        {
        }

        /// <summary>
        /// Extensions may be given with or without their leading dot ("txt" or ".txt").
        /// </summary>
        public FileFilter(string description, params string[] extensions)
        {
            Description = description;
            Extensions = extensions
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => "." + e.Trim().TrimStart('*').TrimStart('.'))
                .ToArray();

            if (Extensions.Length == 0)
            {
                Extensions = new[] { AllFilesExtension };
            }
        }

        public string Description { get; }

        public string[] Extensions { get; }

        /// <summary>
        /// True when the filter names a real extension, not only all files.
        /// </summary>
        public bool HasDefaultExtension => !string.IsNullOrEmpty(DefaultExtension);

        /// <summary>
        /// The first extension of the filter.
        /// </summary>
        public string DefaultExtension => Extensions[0];

        /// <inheritdoc />
        public override string ToString()
        {
            var patterns = string.Join(";", Extensions.Select(e => e == AllFilesExtension ? "*.*" : "*" + e));
            return $"{Description} ({patterns})|{patterns}";
        }
    }
}
