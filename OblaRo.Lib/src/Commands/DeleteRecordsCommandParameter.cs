/*
 * Holds the option flags for a record-deletion command. Each is a plain settable bool that
 * defaults to false, and nothing here controls how they combine.
 */
namespace OblaRo.Commands;

public class DeleteRecordsCommandParameter : RecordCommandParameter, IDeleteRecordsCommandParameter {
    public bool DeleteFiles { get; set; }

    public bool IsFileDeletionRequired { get; set; }

    public bool SuppressConfirmationPrompt { get; set; }

    public bool SuppressNotifications { get; set; }

    public bool DoNotDeleteSharedAnnotations { get; set; }

    public bool IsDeletingFromNotebook { get; set; }
}
