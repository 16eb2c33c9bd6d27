using System;

namespace OblaRo.IO
{
    /// <summary>
    /// A download: the resource at <see cref="From"/> is saved to the file at <see cref="To"/>.
    /// </summary>
    public class UriChange
    {
        /// <summary>
        /// A destination given as a plain file path becomes a file URI, whose LocalPath is that path.
        /// </summary>
        public UriChange(string from, string to)
            : this(new Uri(from), new Uri(to, UriKind.Absolute))
        {
        }

        public UriChange(Uri from, Uri to)
        {
            From = from;
            To = to;
        }

        public Uri From { get; }

        public Uri To { get; }

        public override string ToString() => $"{From} -> {To}";
    }
}
