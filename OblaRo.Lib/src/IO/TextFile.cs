/*
 * A file wrapper that adds an optional prefix marking lines TextLine.TryParse skips as comments.
 */
namespace OblaRo.IO
{
    public class TextFile : FileBase
    {
        public string CommentPrefix
        {
            get;
            set;
        }

        public TextFile(string path, IFileManager fileManager)
            : base(path, fileManager)
        {
        }
    }
}
