/*
 * Sets up a delimited text file that splits fields on tabs and treats lines starting with # as
 * comments.
 */
using OblaRo.Collections;

namespace OblaRo.IO
{
    public class TaggedTextFile : DelimitedTextFile
    {
        #region Init / Cleanup

        public TaggedTextFile(string path, IFileManager fileManager)
            : base(path, fileManager)
        {
            Delimiter = ReadOnlyArray.AsReadOnlyArrayOf<string>("\t");
            CommentPrefix = "#";
        }

        #endregion // Init / Cleanup
    }
}
