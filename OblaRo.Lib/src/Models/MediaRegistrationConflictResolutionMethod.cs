/*
 * Ways to settle a media registration conflict; None is 0, the default.
 */
namespace OblaRo.Models;

public enum MediaRegistrationConflictResolutionMethod
{
    None,
    AddAndAutoUpdateId,
    ReplaceAndUpdateAssociatedRecords,
    ReplaceAndDeleteAssociatedRecords,
}
