using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IDeleteRecordsCommand"/>.</para>
/// </summary>

public interface IDeleteRecordsCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    ///   Gets a value indicating whether media and other files should be deleted permanently along with the
    ///   database record.</para>
    /// </summary>
    ///  <remarks>
    ///   <para>
    ///   Media and output imports (e.g. PDFs, MP3s) are deleted permanently along with files types associated with
    ///   imported media records.</para>
    ///  </remarks>

    bool DeleteFiles { get; }

    /// <summary>
    /// Reports whether the selected records require their files to be deleted, separate from the
    /// caller's DeleteFiles choice.
    /// </summary>
    bool IsFileDeletionRequired { get; }

    bool SuppressConfirmationPrompt { get; }

    /// <summary>
    /// Set this with SuppressConfirmationPrompt to delete without any user interaction.
    /// </summary>
    bool SuppressNotifications { get; }

    bool DoNotDeleteSharedAnnotations { get; }

    /// <summary>
    /// Set when records are removed from a notebook rather than from the case itself.
    /// </summary>
    bool IsDeletingFromNotebook { get; }
}
