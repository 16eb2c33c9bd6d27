using System.Collections;

using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Collections
{   
    public class RecordList<TRecord> :
        ObservableList<TRecord>,
        IRecordList<TRecord>,
        IReadOnlyRecordList<TRecord>
        where TRecord : class, IRecord
    {
        private readonly Lazy<MediaFinder> _finder;

        public RecordList() : base(
            RecordEqualityComparer<TRecord>.Default,
            l => new RecordIndex<TRecord>(l))    //Constructs an instance of RecordIndex
        {
            // Built lazily, on first search. Each source reads through Select, so searches always
            // see the current contents and take the same lock.
            _finder = new Lazy<MediaFinder>(() => new MediaFinder
            (
                new RecordFinderSource<IL1Media>(Select<IL1Media>),
                new RecordFinderSource<IL2Media>(Select<IL2Media>),
                new RecordFinderSource<IL3Media>(Select<IL3Media>),
                new RecordFinderSource<IL4Media>(Select<IL4Media>)
            ));
        }

        #region IReadOnlyRecordList

        /// <summary>
        /// A key with no record gives null.
        /// </summary>
        public TRecord? FindByPrimaryKey(int key)
            => Index.FindRecords<TRecord>(ReadOnlyArray.AsReadOnlyArrayOf(key)).FirstOrDefault();

        /// <summary>
        /// Gives null when the key is absent or the record is not a TResult.
        /// </summary>
        public TResult? FindByPrimaryKey<TResult>(int key) 
            where TResult : class, IRecord
            => Index.FindRecords<TResult>(ReadOnlyArray.AsReadOnlyArrayOf(key)).FirstOrDefault();

        public IReadOnlyList<TRecord> FindByPrimaryKey(IReadOnlyArray<int> keys)
            => Index.FindRecords<TRecord>(keys);

        public IReadOnlyList<TRecord> Find(IRecordFilter? filter, bool removeUnmatched = false)
            => FindInternal<TRecord>(filter, removeUnmatched);

        public Task<IReadOnlyArray<IMediaRecord>> Find(string searchTerm, IFindMediaOptions? options = null,
                CancellationToken token = default)
            => Finder.Find(searchTerm, options, token);

        public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds,
                IFindMediaOptions? options = null, CancellationToken token = default)
            => Finder.FindByMediaId(mediaIds, options, token);

        public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null,
                CancellationToken token = default)
            => Finder.FindByMediaId(mediaId, options, token);

        public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber,
                IFindMediaOptions? options = null, CancellationToken token = default)
        {
            return await Finder.FindByBatesNumber(batesNumber, options, token);
        }

        public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers,
                IFindMediaOptions? options = null, CancellationToken token = default)
        {
            return await Finder.FindByBatesNumber(batesNumbers, options, token);
        }

        public async Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null,
                CancellationToken token = default)
        {
            return await Finder.FindByName(name, options, token);
        }
        #endregion

        #region IReadOnlyObservableList
        /// <summary>
        /// Get all <see cref="TResult"/> in this list as a new read-only array.
        /// </summary>
        /// <param name="range">Optional value to filter or limit the <see cref="RecordList{TRecord}"/> <see cref="IRecord"/> result.</param>
        public Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null)
            where TResult : class, IRecord
        {
            var result = new RecordList<TResult>();
            IEnumerable<TResult> matches;
            // Only the lookup runs under the lock; the Take and the copy below work on the
            // materialised result of FindInternal.
            using (SyncRoot.Lock(true, nameof(Select)))
            {
                matches = FindInternal<TResult>(range?.Filter);
            }
            //Limit max output
            if (range?.HasMaxCount == true)
            {
                matches = matches.Take(range.MaxCount);
            }

            // The copy goes into a fresh RecordList so the caller gets an array that later changes
            // to this list do not touch.
            result.AddRange(matches.ToReadOnly());
            return Task.FromResult(result.ReadOnly);
        }
        #endregion

        /// <summary>
        /// Resolves matching records as TResult; a primary-key filter is answered from the index
        /// instead of scanning every item. With removeUnmatched the list itself is replaced by the
        /// matches, so a query can shrink this collection.
        /// </summary>
        protected IReadOnlyList<TResult> FindInternal<TResult>(IRecordFilter? filter = null, bool removeUnmatched = false) 
            where TResult : class, IRecord
        {
            IEnumerable<TRecord> source = this;
            
            //Special case, look up according to the specific PK requested in filter
            if (TryGetPrimaryKeyFilterValues(filter, out var primaryKeys))
            {
                // Records found by key but not of TRecord are dropped by OfType. The key filter is
                // still applied below, so an or/and/not tree is still honoured.
                source = Index.FindRecords<TResult>(primaryKeys).OfType<TRecord>();
            }
            //Filter to IRecords derived from the TResult type, a sort of weak filter criteria
            //... Differentiated from specific user-defined TResult filter criteria
            else if (typeof(TRecord) != typeof(TResult))
            {
                // Keeps only items that are also TResult, so the ToReadOnly cast further down
                // cannot meet an item of the wrong type.
                source = ReadOnly.Where(i => i is TResult);
            }

            //Return full result if no filtering or removal is required
            if (filter == null && !removeUnmatched)
            {
                return source.ToReadOnly<TResult>();
            }

            //Filtering enabled
            var matches = ReadOnlyArray.ToReadOnly(source.Where(s => filter?.IsMatch(s) ?? true));

            //If underlying collection contains non-matching results, replace the collection with the matching results!
            if (removeUnmatched)
            {
                // Replaces the whole contents with the matches; with a null filter every item in
                // source matches, which under a key lookup keeps only the keyed records.
                SetItems(matches);
            }

            //Restore desired output type
            return matches.ToReadOnly<TResult>();
        }

        /// <summary>
        /// Returns true only when the filter is a key filter or an and-list holding a key filter
        /// among its own children; results then holds every key found at any depth, duplicates
        /// included.
        /// </summary>
        private static bool TryGetPrimaryKeyFilterValues(IRecordFilter? filter, out IReadOnlyArray<int> results)
        {
            results = ReadOnlyArray<int>.Empty;

            //Ignore fitter if not supported
            if (filter == null)
            {
                return false;
            }
            if (filter is not IRecordFilterList && 
                filter is not PrimaryKeyFilter && 
                filter is not PrimaryKeyInFilter)
            {
                return false;
            }
            
            //Top-level filter is or, and, not with non-primary key filter types
            if (filter is IRecordFilterList list)
            {
                // Only an and-list with a key filter of its own keeps its matches among the keyed
                // records; for any other list the caller falls back to scanning.
                if (list.CombineMethod != RecordFilterCombineMethod.And
                    || list.All(f => f is not PrimaryKeyFilter && f is not PrimaryKeyInFilter))
                {
                    return false;
                }
            }

            //Gather primary keys from filter, and/or
            var primaryKeys = new List<int>();
            GetPrimaryKeyFilterValues(filter, primaryKeys);

            //Gathered all primary key value(s)
            results = primaryKeys.ToReadOnly();
            return true;
        }

        /// <summary>
        /// Walks the filter tree depth first and appends keys in visit order. Other filter types
        /// add nothing, and null is skipped.
        /// </summary>
        private static void GetPrimaryKeyFilterValues(IRecordFilter? filter, List<int> results)
        {
            if (filter == null)
            {
                return;
            }
            if (filter is PrimaryKeyFilter pkFilter)
            {
                results.Add(pkFilter.Value);
                return;
            }
            if (filter is PrimaryKeyInFilter pkInFilter)
            {
                results.AddRange(pkInFilter.Values);
                return;
            }
            if (filter is not IRecordFilterList filterList)
            {
                return;
            }
            foreach (var child in filterList)
            {
                GetPrimaryKeyFilterValues(child, results);
            }
        }

        protected IMediaFinder Finder => _finder.Value;
        public new RecordIndex<TRecord> Index => (RecordIndex<TRecord>)base.Index;
        IReadOnlyArray<IRecord> IRecordList.ReadOnly => ReadOnly;
    }
}
