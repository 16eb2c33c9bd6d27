using OblaRo.IO;

namespace OblaRo.Comparers;

/// <summary>
/// Orders file system items as a file browser lists them: volumes, then folders, then files, each
/// group by name ignoring case. A null item comes last.
/// </summary>
public sealed class FilesystemItemComparer : IComparer<IFilesystemItem?>
{
    public static FilesystemItemComparer Default { get; } = new();

    public int Compare(IFilesystemItem? x, IFilesystemItem? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return 1;
        if (y is null) return -1;

        var byKind = Rank(x).CompareTo(Rank(y));
        return byKind != 0 ? byKind : StringComparer.CurrentCultureIgnoreCase.Compare(x.DisplayName, y.DisplayName);
    }

    private static int Rank(IFilesystemItem item) => item.IsVolume ? 0 : item.IsFolder ? 1 : 2;
}
