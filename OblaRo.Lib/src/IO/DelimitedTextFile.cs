using OblaRo.Collections;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents a delimited Plain Text File that supports reading/writing.
    /// </summary>
    public class DelimitedTextFile : TextFile
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DelimitedTextFile"/> class.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="fileManager">Performs actions on the file system, such as Create, Copy, Delete, etc.</param>
        public DelimitedTextFile(string path, IFileManager fileManager) : base(path, fileManager)
        {
            // Tab is the default delimiter. Callers may replace it with several alternative
            // delimiter strings.
            Delimiter = ReadOnlyArray.AsReadOnlyArrayOf("\t");

            // Lines starting with this prefix are meant to be treated as comments by the base text
            // file.
            CommentPrefix = "#";
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets/sets a value indicating whether to strip/remove null or empty string entries from the <see cref="DelimitedTextLine.Tokens"/>.
        /// </summary>
        public bool StripEmptyFields { get; set; }

        /// <summary>
        /// Gets/sets a value that represents the delimiting character(s), usually the Tab or Space character.
        /// </summary>
        public IReadOnlyArray<string> Delimiter { get; set; }

        #endregion
    }
}
