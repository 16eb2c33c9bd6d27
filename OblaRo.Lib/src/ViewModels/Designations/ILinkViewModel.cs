/*
 * Item model for a Link with an edit session, begun by BeginEdit and ended by CommitEdit or
 * CancelEdit, and a media id whose changes raise MediaIdChanged.
 */
using OblaRo.Commands;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations;

public interface ILinkViewModel :
    IItemViewModel<Link>
{
    /// <summary>
    /// ChangeEventArgs&lt;string&gt; carries the media id change to handlers.
    /// </summary>
    event EventHandler<ChangeEventArgs<string>>? MediaIdChanged;

    void BeginEdit();

    void CancelEdit();

    void CommitEdit();

    bool IsEditing { get; }

    string MediaId { get; set; }
}
