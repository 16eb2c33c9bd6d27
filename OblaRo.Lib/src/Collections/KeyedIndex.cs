/*
 * Keeps a key lookup beside an IndexedList. Each item the key generator can key is filed in a
 * sorted map from key to entries, and each entry holds the item and its list position. The owning
 * list reports clears and batches of adds, removes and index moves through OnItemsClearing and
 * OnItemsChanging, which keep those entries in step, so lookups such as IndexOf and FindByKey read
 * the map instead of scanning. When duplicate keys are disallowed, CanInsertAt, CanSetAt and
 * GetInsertableItems refuse items whose key is already present, and Rebuild drops later duplicates
 * from the list itself.
 */
namespace OblaRo.Collections
{
    public class KeyedIndex<T, TKey> : ListIndex<T> where TKey : IComparable<TKey>
    {

        #region | Methods [Public] |

        /// <summary>
        /// The comparer lambda reads KeyEqualityComparer on every call, so changing that property
        /// changes how the map groups keys; its setter rebuilds so existing entries are regrouped.
        /// </summary>
        public KeyedIndex( KeyGenerator<T, TKey> keyGenerator, IndexedList<T> list ) : base( list )
        {
            this.KeyGenerator = keyGenerator;
            // Keys that KeyEqualityComparer deems equal share one entry; others keep their order.
            KeyMap = new SortedDictionary<TKey, List<KeyMapEntry>>( Comparer<TKey>.Create( ( x, y ) => KeyEqualityComparer.Equals( x, y ) ? 0 : x.CompareTo( y ) ) );
        }

        /// <summary>
        /// False when either item has no key, even if neither has one.
        /// </summary>
        public virtual bool KeysMatch( T x, T y )
        {
            return
                TryGetKey( x, out TKey xKey ) &&
                TryGetKey( y, out TKey yKey ) &&
                KeyEqualityComparer.Equals( xKey, yKey );
        }

        /// <summary>
        /// Keys are sorted and deduplicated before lookup, so results come grouped by key in key
        /// order.
        /// </summary>
        public IReadOnlyArray<T> FindByKeys( IReadOnlyArray<TKey> keys )
        {
            return FindByKeys( keys, KeyMap );
        }

        public IReadOnlyArray<T> FindByKey( TKey key )
        {
            // Null is answered before the map is touched, since a SortedDictionary rejects null
            // keys.
            if( key == null )
            {
                return ReadOnlyArray<T>.Empty;
            }
            using( TimedLocker.Lock( SyncLock ) )
            {
                return FindByKeys( ReadOnlyArray.AsReadOnlyArrayOf( key ), KeyMap );
            }
        }

        /// <summary>
        /// A key of another type, or null, is never found and yields -1.
        /// </summary>
        public int IndexOfKey( object key )
        {
            if( key is not TKey tKey )
            {
                return -1;
            }
            return IndexOfKey( tKey );
        }

        /// <summary>
        /// Several entries can share a key when duplicates are allowed; the lowest list position
        /// wins, and -1 means no entry.
        /// </summary>
        public int IndexOfKey( TKey key )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return GetEntries( key, KeyMap )
                    .OrderBy( i => i.Index )
                    .FirstOrDefault()?.Index ?? -1;
            }
        }

        /// <summary>
        /// Matches by key only: the smallest index among entries with the item's key is returned,
        /// so a different item with an equal key is reported too. An item without a key gives -1.
        /// </summary>
        public override int IndexOf( T item )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return GetEntries( item, KeyMap )
                    .OrderBy( i => i.Index )
                    .FirstOrDefault()?.Index ?? -1;
            }
        }

        /// <summary>
        /// Same key-based lookup as IndexOf, taking the largest index instead.
        /// </summary>
        public override int LastIndexOf( T item )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return GetEntries( item, KeyMap )
                    .OrderBy( i => i.Index )
                    .LastOrDefault()?.Index ?? -1;
            }
        }

        /// <summary>
        /// Indices come in the order the entries sit in the key's list, not sorted by position.
        /// </summary>
        public override IReadOnlyArray<int> IndicesOf( T item )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return GetEntries( item, KeyMap ).SelectToReadOnly( e => e.Index );
            }
        }

        /// <summary>
        /// Passes false for allowMatchAtIndex, so while duplicates are disallowed any entry with
        /// the same key refuses the set, even one already at index.
        /// </summary>
        public override bool CanSetAt( int index, T item )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return CanSetAtInternal( index, item, false, KeyMap );
            }
        }

        public override bool CanInsertAt( int index, T item )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                return CanInsertAtInternal( index, item, KeyMap );
            }
        }

        /// <summary>
        /// Filters a batch about to be inserted at index into allItems without touching the live
        /// map or the list. Every accepted item is filed in a scratch map, so later items in the
        /// batch are checked against earlier ones. Example: allItems keyed A, B and items keyed C,
        /// A, C at index 1 give [C]: C is accepted at 1, A is already present, and the second C was
        /// just accepted. Items without a key are refused.
        /// </summary>
        public override IReadOnlyArray<T> GetInsertableItems( IReadOnlyArray<T> items, int index, IReadOnlyList<T> allItems )
        {

            if( AllowDuplicateKeys )
            {
                return items;
            }

            Guard.IsBetween( 0, allItems.Count, index, nameof( index ) );

            SortedDictionary<TKey, List<KeyMapEntry>> map = new SortedDictionary<TKey, List<KeyMapEntry>>( KeyMap.Comparer );
            List<T> newList = new List<T>( allItems );
            List<T> retList = new List<T>();

            int i = index;

            // Rebuilding the copy may remove duplicates already in it; because this map is not
            // KeyMap, no OnAdded fires.
            Rebuild( newList, map );

            foreach( T item in items )
            {
                if( TryGetKey( item, out TKey? key ) &&
                    CanInsertAtInternal( i, item, map ) )
                {
                    AddToKeyMap( item, i, map );
                    retList.Add( item );

                    Guard.IsBetween( 0, newList.Count, i, nameof( i ) );
                    newList.Insert( i, item );
                    // Each accepted item moves the insertion point on by one, so the batch keeps
                    // its relative order.
                    i++;
                }
            }

            return ReadOnlyArray.AsReadOnlyArray( retList );
        }

        #endregion

        #region | Methods [Protected] |

        /// <summary>
        /// Skipped during Rebuild, which clears and refills the map itself while the list may
        /// change beneath it.
        /// </summary>
        protected override void OnItemsClearing()
        {
            if( IsRebuilding )
            {
                return;
            }
            base.OnItemsClearing();
            using( TimedLocker.Lock( SyncLock ) )
            {
                ClearKeyMap( KeyMap );
            }
        }

        /// <summary>
        /// Changes are applied in the order given. Adds are filed at CurrentIndex, removals are
        /// looked up at PreviousIndex, and moves rewrite the stored position in place. Any other
        /// change kind throws.
        /// </summary>
        protected override void OnItemsChanging( IReadOnlyArray<ItemChange<T>> changes )
        {
            if( IsRebuilding || changes.Count == 0 )
            {
                return;
            }
            using( TimedLocker.Lock( SyncLock ) )
            {
                foreach( ItemChange<T> change in changes )
                {
                    switch( change.Change )
                    {
                        case ItemChange.ItemChangeType.Add:
                            AddToKeyMap( change.Item, change.CurrentIndex, KeyMap );
                            break;
                        case ItemChange.ItemChangeType.Remove:
                            RemoveFromKeyMap( change.Item, change.PreviousIndex, KeyMap );
                            break;
                        case ItemChange.ItemChangeType.ChangeIndex:
                            UpdateKeyMap( change.Item, change.PreviousIndex, change.CurrentIndex, KeyMap );
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // After the batch, no list position may be held by two entries; a repeated index
                // means the map and the list disagree, and the guard fails.
                int[] dupes = KeyMap.Values
                    .SelectMany( v => v )
                    .ToArray()
                    .GroupBy( e => e.Index )
                    .Where( g => g.Count() > 1 )
                    .Select( g => g.Key )
                    .ToArray();
                Guard.IsCountBetween( 0, 0, dupes, nameof( dupes ) );
            }
        }

        /// <summary>
        /// False means the item has no key; such items stay in the list but never enter the map.
        /// </summary>
        protected bool TryGetKey( T item, out TKey? key )
        {
            return KeyGenerator( item, out key );
        }

        /// <summary>
        /// Refills KeyMap from the current list. IsRebuilding is set before the work and cleared in
        /// finally, so the change hooks ignore the removals made here and a nested call returns at
        /// once. KeyMap is cleared directly, so OnRemoved is not raised for the old entries, while
        /// OnAdded is raised for each entry refiled.
        /// </summary>
        protected void Rebuild()
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                if( IsRebuilding )
                {
                    return;
                }
                try
                {
                    KeyMap.Clear();
                    IndexedList<T> list = List;

                    if( list == null || list.Count == 0 )
                    {
                        return;
                    }
                    IsRebuilding = true;
                    using( TimedLocker.Lock( list.SyncRoot ) )
                    using( list.BeginNotifySuspensionScope( false ) )
                    {
                        Rebuild( list, KeyMap );
                    }
                }
                finally
                {
                    IsRebuilding = false;
                }
            }
        }

        /// <summary>
        /// Moves an item's entry from oldKey to the key it now generates, keeping its position.
        /// Returns false when the item now has no key or oldKey has no entries. Exactly one entry
        /// under oldKey must match the item, or the guard fails. OnAdded fires for the re-added
        /// entry, but no OnRemoved is raised for the removal.
        /// </summary>
        protected bool UpdateKey( T item, TKey oldKey )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                if( !TryGetKey( item, out TKey? key ) )
                {
                    return false;
                }
                if( !KeyMap.ContainsKey( oldKey ) )
                {
                    return false;
                }
                List<KeyMapEntry> entries = KeyMap[ oldKey ];
                KeyMapEntry[] args = entries.Where( i => ItemsMatch( i.Item, item ) ).ToArray();
                Guard.IsCountBetween( 1, 1, args, nameof( entries ) );
                KeyMapEntry itemEntry = args[ 0 ];
                entries.Remove( itemEntry );
                // An emptied key list is dropped, so KeyCount counts only keys that hold entries.
                if( entries.Count == 0 )
                {
                    KeyMap.Remove( oldKey );
                }
                return AddToKeyMap( item, itemEntry.Index, KeyMap );
            }
        }

        protected IReadOnlyArray<T> FindByKeys( IReadOnlyArray<TKey> keys, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            return GetEntries( keys, map ).SelectToReadOnly( m => m.Item );
        }

        protected IReadOnlyArray<KeyMapEntry> GetEntries( T item, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( !TryGetKey( item, out TKey? key ) )
            {
                return ReadOnlyArray<KeyMapEntry>.Empty;
            }
            return GetEntries( key, map );
        }

        protected IReadOnlyArray<KeyMapEntry> GetEntries( TKey key, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( map.TryGetValue( key, out List<KeyMapEntry>? value ) )
            {
                // Returns a copy, so callers can iterate while the map changes.
                return ReadOnlyArray.AsReadOnlyArray( value.ToArray() );
            }
            return ReadOnlyArray<KeyMapEntry>.Empty;
        }

        protected IReadOnlyArray<KeyMapEntry> GetEntries( IReadOnlyArray<TKey> keys, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( keys.Count == 0 )
            {
                return ReadOnlyArray<KeyMapEntry>.Empty;
            }
            List<KeyMapEntry> entries = new List<KeyMapEntry>();
            // Sorting uses TKey's own CompareTo, and repeats are removed by KeyEqualityComparer.
            keys = ReadOnlyArray.ToReadOnly( keys.OrderBy( k => k ).Distinct( KeyEqualityComparer ) );
            foreach( TKey key in keys )
            {
                if( map.TryGetValue( key, out List<KeyMapEntry>? value ) )
                {
                    entries.AddRange( value );
                }
            }
            return ReadOnlyArray.AsReadOnlyArray( entries );
        }

        #endregion

        #region | Methods [Private] |

        /// <summary>
        /// index is not consulted; only whether the item's key is already present matters. An item
        /// with no key has no entries and is allowed.
        /// </summary>
        private bool CanInsertAtInternal( int index, T item, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( AllowDuplicateKeys )
            {
                return true;
            }
            return GetEntries( item, map ).Count == 0;
        }

        /// <summary>
        /// With allowMatchAtIndex true, an entry at index itself is tolerated, and any entry at
        /// another position refuses the item.
        /// </summary>
        private bool CanSetAtInternal( int index, T item, bool allowMatchAtIndex, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( AllowDuplicateKeys )
            {
                return true;
            }

            foreach( KeyMapEntry entry in GetEntries( item, map ) )
            {
                if( entry.Index != index || !allowMatchAtIndex )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks source in order and files each item at its position. When duplicates are
        /// disallowed, an item whose key already has an earlier entry is removed, and i steps back
        /// so the item that moves into position i is checked next and later positions stay in step.
        /// Example: keys A, B, A give A at 0 and B at 1, and the third item is removed.
        /// </summary>
        private void Rebuild( IList<T> source, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            for( int i = 0; i < source.Count; i++ )
            {
                T item = source[ i ];
                if( !CanSetAtInternal( i, item, true, map ) )
                {
                    source.RemoveAt( i );
                    i--;
                    continue;
                }
                AddToKeyMap( item, i, map );
            }
        }

        /// <summary>
        /// Returns false without filing when the item has no key. OnAdded is raised only for the
        /// live KeyMap, so scratch maps stay silent.
        /// </summary>
        private bool AddToKeyMap( T item, int index, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( !TryGetKey( item, out TKey? key ) )
            {
                return false;
            }

            Guard.IsNotNull( item, nameof( item ) );
            List<KeyMapEntry> entries = GetEntryList( key, map );
            KeyMapEntry entry = new KeyMapEntry( index, item );
            entries.Add( entry );

            if( map == KeyMap )
            {
                OnAdded( item );
            }
            return true;
        }

        private bool UpdateKeyMap( T item, int oldIndex, int newIndex, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            if( !TryGetEntry( item, oldIndex, out KeyMapEntry? itemEntry, out _, map ) )
            {
                return false;
            }
            // The entry object is the one held in the key's list, so changing its Index updates
            // the map without refiling.
            itemEntry!.Index = newIndex;
            return true;
        }

        private bool RemoveFromKeyMap( T item, int index, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            // The item is looked up under the key it generates now; if that differs from the key
            // it was filed under, it is not found and false is returned.
            if( !TryGetEntry( item, index, out KeyMapEntry? itemEntry, out List<KeyMapEntry>? allEntries, map ) )
            {
                return false;
            }
            allEntries!.Remove( itemEntry! );
            // As in UpdateKey, an emptied key list is removed from the map.
            if( allEntries.Count == 0 && TryGetKey( item, out TKey? key ) )
            {
                map.Remove( key );
            }

            if( map == KeyMap )
            {
                OnRemoved( item );
            }
            return true;
        }

        private void ClearKeyMap( SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            // Former entries are copied out before KeyMap is cleared, so OnRemoved can be raised
            // for each one after the map is empty.
            List<List<KeyMapEntry>> values = map.Values.ToList();
            KeyMap.Clear();
            foreach( KeyMapEntry e in values.SelectMany( x => x ) )
            {
                OnRemoved( e.Item );
            }
        }

        private bool TryGetEntry(
            T item,
            int index,
            out KeyMapEntry? itemEntry,
            out List<KeyMapEntry>? allEntries,
            SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            itemEntry = null;
            allEntries = null;
            if( !TryGetKey( item, out TKey? key ) )
            {
                return false;
            }
            Guard.IsNotNull( item, nameof( item ) );

            using( TimedLocker.Lock( SyncLock ) )
            {
                allEntries = GetEntryList( key, map );
                // An item is identified by its key plus its position; if several entries share that
                // position, the item itself decides; if none or still several remain, the lookup fails.
                KeyMapEntry[] args = allEntries.Where( e => e.Index == index ).ToArray();
                if( args.Length > 1 )
                {
                    args = args.Where( e => ItemsMatch( e.Item, item ) ).ToArray();
                }
                if( args.Length == 1 )
                {
                    itemEntry = args[ 0 ];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the key's entry list, creating and filing an empty one when the key is absent.
        /// </summary>
        private List<KeyMapEntry> GetEntryList( TKey key, SortedDictionary<TKey, List<KeyMapEntry>> map )
        {
            using( TimedLocker.Lock( SyncLock ) )
            {
                if( map.TryGetValue( key, out List<KeyMapEntry>? entries ) )
                {
                    return entries;
                }
                entries = new List<KeyMapEntry>();
                map.Add( key, entries );
                return entries;
            }
        }

        #endregion

        #region | Methods [Virtual] |

        protected virtual void OnAdded( T item ) { }

        protected virtual void OnRemoved( T item ) { }

        #endregion

        #region | Properties [Private] |

        private KeyGenerator<T, TKey> KeyGenerator { get; }

        private SortedDictionary<TKey, List<KeyMapEntry>> KeyMap { get; }

        private IEqualityComparer<TKey> _keyEqualityComparer = EqualityComparer<TKey>.Default;

        /// <summary>
        /// Duplicates are disallowed until AllowDuplicateKeys is set.
        /// </summary>
        private bool _allowDuplicateKeys = false;

        #endregion

        #region | Properties [Protected] |

        /// <summary>
        /// True only while Rebuild refills the map; the change hooks return early then.
        /// </summary>
        protected bool IsRebuilding { get; private set; } = false;

        #endregion

        #region | Properties | [Public]

        public IEqualityComparer<TKey> KeyEqualityComparer
        {
            get => _keyEqualityComparer;
            set
            {
                // Assigning the same instance does nothing; any other value triggers a rebuild to
                // regroup the keys.
                if( _keyEqualityComparer == value )
                {
                    return;
                }
                _keyEqualityComparer = value;
                Rebuild();
            }
        }

        public bool AllowDuplicateKeys
        {
            get => _allowDuplicateKeys;
            set
            {
                if( value == _allowDuplicateKeys )
                {
                    return;
                }
                // Switching to false rebuilds, which removes from the list every item whose key
                // repeats an earlier item's key.
                _allowDuplicateKeys = value;
                Rebuild();
            }
        }

        /// <summary>
        /// Counts distinct keys as grouped by KeyEqualityComparer, not items.
        /// </summary>
        public int KeyCount => KeyMap.Count;

        #endregion

        #region Internal Classes

        /// <summary>
        /// Index is mutable so moves can be recorded in place; Item is fixed, and lookups that need
        /// the exact item compare it with ItemsMatch.
        /// </summary>
        protected class KeyMapEntry
        {
            public readonly T Item;
            public int Index;
            public KeyMapEntry( int index, T item )
            {
                Index = index;
                Item = item;
            }
        }

        #endregion
    }
}
