/*
 * Plans, checks and applies Bates numbers on L2 media. The methods pass BatesNumberAssignment
 * arrays between them, so a plan from GetSubsequentAssignments or GetConsecutiveAssignments can go
 * through GetConflictingAssignments and then to Assign; Clear works on records directly.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IBatesNumberingService
{
    Task<IReadOnlyArray<BatesNumberAssignment>> GetSubsequentAssignments(
        IReadOnlyArray<BatesNumberAssignment> startingAssignments,
        bool assignToEndOfParents, bool assignToEndOfAll, bool skipExisting, IExecutionStatus status);

    IReadOnlyArray<BatesNumberAssignment> GetConsecutiveAssignments(
        IReadOnlyArray<IL2Media> records, string startingBatesNumber, bool skipExisting);

    Task<IReadOnlyArray<BatesNumberAssignment>> GetConflictingAssignments(
        IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status);

    Task Assign(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status);

    Task Clear(IReadOnlyArray<IL2Media> records, IExecutionStatus status);

    /// <summary>
    /// Returns the Bates number that follows the given one, as a string.
    /// </summary>
    string Increment(string batesNumber);
}
