/*
 * Choices for handling treatments when a document is created, with Unspecified as 0.
 */
namespace OblaRo.Settings
{
    public enum CreateDocumentTreatmentHandling
    {
        Unspecified = 0,
        AsTreatmentRecords = 1,
        FlattenedAsPages = 2,
        IgnoreTreatments = 3
    }
}
