/*
 * Common case record: auto ID, name, and creator and modifier stamps, with modification fields
 * optional. Events report changes to the record, its child collection, ancestors and descendants,
 * with one change event asynchronous. SetDefaultName reports success as a bool.
 */
using OblaRo.Collections;
using System;
using OblaRo.Data;

namespace OblaRo.Models;

public interface ICaseRecord : IRecord
{
    event AsyncEventHandler AssociatedChangedAsync;
    event EventHandler AssociatedChanged;
    event EventHandler AssociatedDeleted;
    event EventHandler<CollectionChangeEventArgs> AssociatedChildCollectionChanged;
    event EventHandler AssociatedAncestorsChanged;
    event EventHandler AssociatedDescendantsChanged;

    bool SetDefaultName();

    int AutoId { get; set; }
    string Name { get; set; }
    int CreatedBy { get; set; }
    DateTime CreatedOn { get; set; }
    int? ModifiedBy { get; set; }
    DateTime? ModifiedOn { get; set; }
}
