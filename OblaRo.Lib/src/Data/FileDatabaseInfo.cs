using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using Humanizer.Bytes;

namespace OblaRo.Data
{
    /// <summary>
    /// Database information for a file on disk; Filename always follows Path.
    /// </summary>
    public class FileDatabaseInfo : DatabaseInfo
    {
        private string _path;
        private string _filename;
        private ByteSize _size;

        public string Path
        {
            get => _path;
            set
            {
                // Returns early when the value is unchanged, so Filename is not recomputed and
                // nothing is raised.
                if (!Notifier.SetProperty(ref _path, value, out var oldValue)) return;

                // A blank or whitespace path clears the file name.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    Filename = System.IO.Path.GetFileName(value);
                }
                else
                {
                    Filename = default;
                }

                // Path is announced again after Filename has been updated.
                OnPropertyChanged(nameof(Path));
            }
        }

        public string Filename
        {
            get => _filename;
            private set => Notifier.SetProperty(ref _filename, value);
        }

        public ByteSize Size
        {
            get => _size;
            set => Notifier.SetProperty(ref _size, value);
        }
    }
}
