/*
 * Provides the base index for an IndexedList. With no extra structure, lookups scan a read-only
 * snapshot of the list using its item comparer, and every set or insert is allowed. Subclasses
 * override these members and the two notification hooks to keep their own lookup in step.
 * IndexedListBase is the list side: it forwards clears and batches of item changes to the index it
 * exposes.
 */
namespace OblaRo.Collections
{
    public class ListIndex<T> : ObservableObject
    {
        #region | Methods [Public] |

        public ListIndex( IndexedList<T> list )
        {
            List = list;
        }

        /// <summary>
        /// Virtual so subclasses can change what counts as the same item; IndicesOf uses it, while
        /// IndexOf and LastIndexOf call the comparer directly.
        /// </summary>
        public virtual bool ItemsMatch( T x, T y )
        {
            return List.ItemEqualityComparer.Equals( x, y );
        }

        public virtual int IndexOf( T item )
        {
            return List.ReadOnly.IndexOf( item, List.ItemEqualityComparer );
        }

        public virtual int LastIndexOf( T item )
        {
            // Scans the whole snapshot and keeps the last match; -1 when there is none.
            IReadOnlyArray<T> snapshot = List.ReadOnly;
            int last = -1;
            int i = 0;
            foreach( T _item in snapshot )
            {
                if( List.ItemEqualityComparer.Equals( item, _item ) )
                {
                    last = i;
                }
                i++;
            }
            return last;
        }

        public virtual IReadOnlyArray<int> IndicesOf( T item )
        {
            IReadOnlyArray<T> snapshot = List.ReadOnly;
            List<int> matches = new List<int>();
            int i = 0;
            foreach( T _item in snapshot )
            {
                if( ItemsMatch( item, _item ) )
                {
                    matches.Add( i );
                }
                i++;
            }
            return ReadOnlyArray.AsReadOnlyArray( matches );
        }

        public virtual bool CanSetAt( int index, T item )
        {
            return true;
        }

        public virtual bool CanInsertAt( int index, T item )
        {
            return true;
        }

        public virtual IReadOnlyArray<T> GetInsertableItems( IReadOnlyArray<T> items, int index, IReadOnlyList<T> allItems )
        {
            return items;
        }

        #endregion

        #region | Methods [Virtual] |

        protected virtual void OnItemsClearing() { }

        protected virtual void OnItemsChanging( IReadOnlyArray<ItemChange<T>> changes ) { }

        #endregion

        #region | Properties |

        protected IndexedList<T> List { get; }

        #endregion

        #region Internal Classes

        /// <summary>
        /// Nested within ListIndex&lt;T&gt; so it can call the index's protected hooks.
        /// </summary>
        public abstract class IndexedListBase : ObservableObject
        {
            public abstract ListIndex<T> Index { get; }

            protected void ClearIndex()
            {
                Index.OnItemsClearing();
            }

            protected void UpdateIndex( List<ItemChange<T>> changes )
            {
                // The caller's list is rewritten in place with the normalized changes, so after
                // the call it holds exactly what the index received.
                CollectionChanges<T> changesInfo = new CollectionChanges<T>( changes );
                changes.Clear();
                changes.AddRange( changesInfo.Changes );
                Index.OnItemsChanging( ReadOnlyArray.AsReadOnlyArray( changes ) );
            }
        }

        #endregion
    }
}
