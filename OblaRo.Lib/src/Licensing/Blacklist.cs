/*
 * Holds a mutable list of path-and-hash entries with their add times.
 */
namespace OblaRo.Licensing;

public sealed record BlacklistEntry(string Path, string Hash, DateTimeOffset AddedAt);

public class Blacklist
{
    public List<BlacklistEntry> Entries { get; set; } = [];
}
