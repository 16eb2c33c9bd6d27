/*
 * Plans, checks and stores Bates numbers for L2 media records of the case currently held through
 * OblaRoContext. GetConsecutiveAssignments and GetSubsequentAssignments build record/number pairs
 * in memory and advance numbers with Increment. GetConflictingAssignments checks a planned set
 * against itself and against the repository. Assign and Clear set or null the records' BatesNumber
 * and save them in one repository update. Methods that need the case return an empty result, or
 * nothing, when no hold can be taken, and release the hold when done.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// A default instance, which FirstOrDefault returns on a miss, has a null Record and so counts as
/// empty; GetSubsequentAssignments relies on this to tell a found assignment from a miss.
/// </summary>
public readonly struct BatesNumberAssignment(IL2Media? record, string batesNumber)
{
    public bool IsEmpty => Record is null;

    public string BatesNumber { get; } = batesNumber;

    public IL2Media? Record { get; } = record;
}

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IBatesNumberingService))]
public class BatesNumberingService : ServiceBase, IBatesNumberingService
{
    public BatesNumberingService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        DataContext = dataContext;
    }

    /// <summary>
    /// Returns the incoming assignments whose number repeats within the set or already belongs to a
    /// repository record outside the set. Repository entries keyed by one of the incoming record
    /// ids are ignored, so a record keeping its own number is no conflict. For each conflicting
    /// number, every assignment carrying it is returned, matched ignoring case.
    /// </summary>
    public async Task<IReadOnlyArray<BatesNumberAssignment>> GetConflictingAssignments(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            // No context
            return ReadOnlyArray<BatesNumberAssignment>.Empty;
        }

        using (caseContext)
        {
            var dupeBates = new List<string>();

            // Check for duplicates within import set
            var newBatesByL2Id = assignments.ToDictionary(a => a.Record.AutoId, a => a.BatesNumber);
            // Collects numbers used more than once, compared exactly: two records planned as
            // ABC001 give ABC001 once.
            var newDupes = newBatesByL2Id.Values.ToList().GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).ToList();

            if (newDupes.Count > 0)
            {
                dupeBates.AddRange(newDupes);
            }

            // Check for duplicates between import set and existing data
            var existingBates = await caseContext.Repository.Read(r => r.SelectBatesNumbersByPrimaryKey(newBatesByL2Id.Values.ToReadOnly(), status.CancellationToken));

            foreach (var k in existingBates)
            {
                if (!newBatesByL2Id.Keys.Contains(k.Key))
                {
                    dupeBates.Add(k.Value);
                }
            }

            var dupes = new List<BatesNumberAssignment>();

            foreach (var b in dupeBates)
            {
                var dupe = assignments.Where(a => string.Equals(a.BatesNumber, b, StringComparison.OrdinalIgnoreCase));
                dupes.AddRange(dupe);
            }

            return dupes.AsReadOnlyArray();
        }
    }

    /// <summary>
    /// With skipExisting, records that already have a non-blank number are left out and consume no
    /// number. Starting at A001 over r1 (blank), r2 (numbered) and r3 (blank) gives r1 = A001 and
    /// r3 = A002.
    /// </summary>
    public IReadOnlyArray<BatesNumberAssignment> GetConsecutiveAssignments(IReadOnlyArray<IL2Media> records, string startingBatesNumber, bool skipExisting)
    {
        // Deduplicate instances of same record
        records = records.DistinctByEquivalence().ToReadOnly();

        var assignments = new List<BatesNumberAssignment>();
        var batesNumber = startingBatesNumber;

        foreach (var record in records)
        {
            if (skipExisting && !string.IsNullOrWhiteSpace(record.BatesNumber))
            {
                continue;
            }

            assignments.Add(new BatesNumberAssignment(record, batesNumber));

            batesNumber = Increment(batesNumber);
        }

        return assignments.AsReadOnlyArray();
    }

    /// <summary>
    /// With assignToEndOfL1s, numbering continues after the starting records within each of their
    /// parent L1s. With assignToEndOfAll, it also runs on into later Document and Audiovisual L1s
    /// in barcode order. Only the new suggestions are returned; with neither flag set, the input
    /// comes back unchanged.
    /// </summary>
    public async Task<IReadOnlyArray<BatesNumberAssignment>> GetSubsequentAssignments(IReadOnlyArray<BatesNumberAssignment> startingAssignments, bool assignToEndOfL1s, bool assignToEndOfAll, bool skipExisting, IExecutionStatus status)
    {
        if (!assignToEndOfL1s && !assignToEndOfAll)
        {
            // Intentionally does nothing
            return startingAssignments;
        }

        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            // No context
            return ReadOnlyArray<BatesNumberAssignment>.Empty;
        }

        using (caseContext)
        {
            // The next number to hand out; it carries over from one L1 to the next.
            string? currentBates = null;
            var idComparer = RecordComparison.GetComparer(MediaSortField.Barcode);
            var orderComparer = RecordComparison.GetComparer(MediaSortField.DisplayOrder);
            var l1s = ReadOnlyArray<IL1Media>.Empty;
            var subsequent = new List<BatesNumberAssignment>();

            if (assignToEndOfAll)
            {
                // Load all tree
                using var repo = await caseContext.Repository.OpenRead();

                l1s = (await repo.Select<IL1Media>(new RecordRange(new MediaTypeInFilter([MediaType.Document, MediaType.Audiovisual])))).OrderBy(r => r, idComparer).ToReadOnly();
                await repo.LoadChildren(l1s, status.CancellationToken);
            }
            else
            {
                // Only load starting tree
                l1s = startingAssignments
                    .Select(r => r.Record.Parent)
                    .Distinct()
                    .WhereNotNull()
                    .OrderBy(l1 => l1, idComparer)
                    .ToReadOnly();
            }

            // Subsequent ...
            for (var i = 0; i < l1s.Count; i++)
            {
                var l1 = l1s[i];
                var l2s = ReadOnlyArray<IL2Media>.Empty;

                status.Message = $"Preparing Bates numbers for '{l1.Id}' ({i + 1:N0} of {l1s.Count:N0})...";
                status.ThrowIfCancellationRequested();

                var start = startingAssignments.Where(r => l1.IsEquivalent(r.Record.Parent)).OrderBy(r => r.Record, orderComparer).Distinct().ToReadOnly();

                // && binds before ||. All children are walked under end-of-all when a number is
                // running or this L1 has starts, or under end-of-L1s when it has starts. Otherwise
                // only the starting records are walked, which just moves currentBates.
                if (assignToEndOfAll && (currentBates is not null || start.Any()) || assignToEndOfL1s && start.Any())
                {
                    // Use all children
                    l2s = l1.Children.Cast<IL2Media>().OrderBy(r => r, orderComparer).ToReadOnly();
                }
                else
                {
                    // Sort using provided Bates number(s)
                    l2s = start.Select(p => p.Record).OrderBy(r => r, orderComparer).ToReadOnly();
                }

                // Reset for each L1, so in end-of-L1s mode the children before this parent's first
                // starting record stay unnumbered even when a number is running from an earlier
                // parent.
                var wroteSomething = false;

                for (var j = 0; j < l2s.Count; j++)
                {
                    var l2 = l2s[j];

                    // A child that is already planned is not renumbered, and the number after its
                    // own becomes the next one; e.g. a start of B010 followed by two unnumbered
                    // children makes them B011 and B012.
                    var original = startingAssignments.FirstOrDefault(s => s.Record.IsEquivalent(l2));
                    var wrote = subsequent.FirstOrDefault(s => s.Record.IsEquivalent(l2));

                    if (!original.IsEmpty || !wrote.IsEmpty)
                    {
                        wroteSomething = true;

                        if (!original.IsEmpty)
                        {
                            currentBates = Increment(original.BatesNumber);
                        }
                        else if (!original.IsEmpty)
                        {
                            currentBates = Increment(wrote.BatesNumber);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(l2.BatesNumber) && skipExisting)
                    {
                        // Skip
                        continue;
                    }
                    else if (currentBates is not null && (assignToEndOfAll || (assignToEndOfL1s && wroteSomething)))
                    {
                        // Suggest new
                        wroteSomething = true;

                        var a = new BatesNumberAssignment(l2, currentBates);
                        currentBates = Increment(currentBates);

                        subsequent.Add(a);
                    }
                }

                status.SetPercentComplete(i + 1, l1s.Count);
            }

            return subsequent.AsReadOnlyArray();
        }
    }

    /// <summary>
    /// Numbers are set on the records in memory first; all changed records are then saved in a
    /// single update after the loop.
    /// </summary>
    public async Task Assign(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            // No context
            return;
        }

        using (caseContext)
        {
            var percent = 1f / assignments.Count;
            var updates = new List<IL2Media>();

            foreach (var assign in assignments)
            {
                status.ThrowIfCancellationRequested();

                if (!assign.IsEmpty)
                {
                    assign.Record!.BatesNumber = assign.BatesNumber;
                    updates.Add(assign.Record);
                }

                status.PercentComplete += percent;
            }

            status.PercentComplete = 1f;
            status.Message = "Saving changes...";

            await caseContext.Repository.Write<IReadOnlyArray<IRecord>>(w => w.Update(updates.AsReadOnlyArray()));
        }
    }

    /// <summary>
    /// Only records with a non-empty number are changed and saved; a whitespace-only value counts
    /// as set and is cleared.
    /// </summary>
    public async Task Clear(IReadOnlyArray<IL2Media> records, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            // No context
            return;
        }

        using (caseContext)
        {
            var updates = new List<IL2Media>();

            foreach (var record in records)
            {
                if (!string.IsNullOrEmpty(record.BatesNumber))
                {
                    record.BatesNumber = null;
                    updates.Add(record);
                }
            }

            await caseContext.Repository.Write<IReadOnlyArray<IRecord>>(w => w.Update(updates.AsReadOnlyArray()));
        }
    }

    /// <summary>
    /// Adds one to the rightmost run of digits. Trailing non-digits stay as a suffix, and
    /// everything left of the run, digits included, stays as a prefix. Zeros pad back to the
    /// original length, e.g. ABC000099 becomes ABC000100 and DOC0999-A becomes DOC1000-A, while
    /// ABC999 grows to ABC1000. Without digits, 2 is appended: ABC becomes ABC2 and an empty string
    /// becomes 2.
    /// </summary>
    public string Increment(string batesNumber)
    {
        var firstPart = string.Empty;
        var business = string.Empty;
        var endPart = string.Empty;
        var numberParsing = false;

        char[] chars = batesNumber.ToCharArray();
        var length = 0;

        for (var i = chars.Length - 1; i >= 0; i--)
        {
            if (char.IsDigit(chars[i]) && ((length == 0 && !numberParsing) || (length > 0 && numberParsing)))
            {
                length += 1;
                firstPart = chars[i] + firstPart;
                numberParsing = true;
            }
            else
            {
                if (length > 0)
                {
                    numberParsing = false;
                    business = chars[i] + business;
                }
                else
                {
                    endPart = chars[i] + endPart;
                }
            }
        }

        if (length > 0)
        {
            firstPart = (Convert.ToInt64(firstPart) + 1).ToString();

            // The number of zeros to add is the original length less the prefix, the suffix and
            // the new digits; when the increment adds a digit this is not positive, so nothing is
            // added.
            for (var i = batesNumber.Length - business.Length - endPart.Length - firstPart.Length; i > 0; i--)
            {
                firstPart = "0" + firstPart;
            }

            firstPart = business + firstPart + endPart;
        }
        else
        {
            firstPart = endPart + "2";
        }

        return firstPart;
    }

    protected IDataContext DataContext { get; }
}
