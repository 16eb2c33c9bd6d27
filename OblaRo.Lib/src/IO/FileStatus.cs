/*
 * Holds a message and a path; Summary defaults to Message, and Filename is empty while Path is
 * blank.
 */
using System.IO;

namespace OblaRo.IO
{
    public class FileStatus : IFileStatus
    {
        public virtual string Summary => this.Message;
        public string Message { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Filename => !string.IsNullOrWhiteSpace(Path) ? System.IO.Path.GetFileName(Path) : string.Empty;
    }
}
