using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// Orders media registrations by their status, so those that need attention come first: entries
/// with errors, then entries with warnings, then the rest. Entries of the same kind keep the
/// order of their source paths.
/// </summary>
public static class MediaRegistrationStatusComparer
{
    public static int Compare(MediaRegistration? x, MediaRegistration? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return 1;
        if (y is null) return -1;

        var byStatus = Rank(x).CompareTo(Rank(y));
        return byStatus != 0 ? byStatus : StringComparer.OrdinalIgnoreCase.Compare(x.SourcePath, y.SourcePath);
    }

    private static int Rank(MediaRegistration registration)
        => registration.HasError ? 0 : registration.HasWarning ? 1 : 2;
}
