namespace OblaRo.IO
{
    /// <summary>
    /// A pair of paths: a file at <see cref="From"/> that is copied or moved to <see cref="To"/>.
    /// </summary>
    public class PathChange
    {
        public PathChange(string from, string to)
        {
            From = from;
            To = to;
        }

        public string From { get; }

        public string To { get; }

        public override string ToString() => $"{From} -> {To}";
    }
}
