using System.Collections.Concurrent;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;

namespace OblaRo.Models;

/// <summary>
/// Defines members shared by all items that reside in an OblaRo database.
/// </summary>
/// <seealso cref="IMediaRecord"/>
public interface IRecord : IObservableObject, IHierarchic, ICopyable<IRecord>, ISerializable
{
    /// <summary>
    /// Occurs when the <see cref="PrimaryKey"/> associated with the record has been set or changed.
    /// </summary>
    event EventHandler<ValueChangeEventArgs<int>> PrimaryKeySet;

    /// <summary>
    /// Occurs when the record properties or Metadata have changed.
    /// </summary>
    /// <remarks>
    /// This event exists for user interface purposes and should not be used for data import purposes.
    /// </remarks>
    event EventHandler Changed;

    /// <summary>
    /// Occurs when the record properties or Metadata have changed.
    /// </summary>
    /// <remarks>
    /// This event exists for user interface purposes and should not be used for data import purposes.
    /// </remarks>
    event AsyncEventHandler ChangedAsync;

    /// <summary>
    /// Occurs when the record has been removed from the database
    /// </summary>
    event EventHandler Deleted;

    /// <summary>
    /// Lists the change registrations the record keeps with the given messenger.
    /// </summary>
    IReadOnlyArray<ChangeRegistration> GetChangeRegistrations(IChangeMessenger messenger);

    /// <summary>
    /// Returns a copy of the specified record.
    /// </summary>
    /// <param name="deepCopy">
    /// When copying types that have children, specify whether children should be copied. Has no effect otherwise.
    /// </param>
    /// <param name="doNotCopyPrimaryKey">
    /// True to create a copy of the record that doesn't have the same <see cref="PrimaryKey"/> value. Setting this
    /// value to true also prevents some related data to be copied as well, such as its database ID and repository.
    /// </param>
    /// <remarks>
    /// To copy a record for import into a destination, first create a clone of the record by
    /// calling this method (with <paramref name="doNotCopyPrimaryKey"/> set to true, if needed), and then
    /// call <see cref="IDataRepository.ImportChild(int, Guid, IRecord)"/> or <see cref="IDataRepository.AsyncImportChild(int, Guid, IRecord)"/>.
    /// For primary records, such as segments, times cards, designations, etc., call <see cref="IDataRepository.ImportRecord(IRecord)"/>
    /// instead.
    /// </remarks>
    IRecord Clone(bool doNotCopyPrimaryKey, bool deepCopy);

    /// <summary>
    /// Copies this record into the specified destination.
    /// </summary>
    /// <param name="destination">The destination to copy this instance.</param>
    /// <param name="deepCopy">
    /// When copying types that have children, specify whether children should be copied. Has no effect otherwise.
    /// </param>
    /// <param name="doNotSetPrimaryKey">
    /// Determines whether or not the primary key is set on
    /// the destination record. This could cause a data conflict, so use this parameter with some degree of care.
    /// </param>
    /// <remarks>
    /// To copy a record for import into a destination, first call this method to create a clone of the
    /// record (with <paramref name="doNotSetPrimaryKey"/> set to true, if needed), and then
    /// call <see cref="IDataRepository.ImportChild(int, Guid, IRecord)"/> or <see cref="IDataRepository.AsyncImportChild(int, Guid, IRecord)"/>.
    /// For primary records, such as segments, times cards, designations, etc., call <see cref="IDataRepository.ImportRecord(IRecord)"/>
    /// instead.
    /// </remarks>
    void CopyTo(IRecord destination, bool doNotSetPrimaryKey, bool deepCopy);

    /// <summary>
    /// Resets IsDirty once changes have been saved or discarded.
    /// </summary>
    void ClearDirty();

    /// <summary>
    /// Parent-child checks used before attaching records across the hierarchy.
    /// </summary>
    bool CanHaveChild(IRecord child);
    bool CanHaveParent(IRecord parent);

    /// <summary>
    /// IsDirty is true for unsaved changes, IsPhantom for a record not yet stored, and IsDeleted
    /// once Deleted has been raised.
    /// </summary>
    bool IsDirty { get; }
    bool IsPhantom { get; }
    bool IsDeleted { get; }

    /// <summary>
    /// Gets or sets the the item's primary key.
    /// </summary>
    int PrimaryKey { get; set; }

    /// <summary>
    /// The data context the record was made in and belongs to.
    /// </summary>
    IDataContext DataContext { get; }

    /// <summary>
    /// Free-form string pairs; a concurrent dictionary so several threads can read and write it.
    /// </summary>
    ConcurrentDictionary<string, string> Metadata { get; }
    bool HasMetadata { get; }
    /// <summary>
    /// DatabaseId and RecordKey identify the record beyond its bare PrimaryKey.
    /// </summary>
    DatabaseId DatabaseId { get; }
    RecordKey RecordKey { get; }
}
