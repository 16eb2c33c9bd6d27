/*
 * Caches loaded media under a key built from the source file path, so records and media that point
 * at the same file, or the same page of a file, share one IMedia. Keys are built in two ways: from
 * a MediaRecordSet for Find and FindOrAdd, and from a stored media's source file for the base
 * cache. Both ways convert to a UNC path when they can, prepare the path and may add a page
 * suffix. Each addition and removal the base cache reports is copied into an observable list.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using System;
using System.Diagnostics.Contracts;

namespace OblaRo.Media
{
    public sealed class MediaCache : Cache<IMedia>
    {
        /// <summary>
        /// The base cache gets TryGetCacheKeyFromMedia, so it keys the media it stores by their
        /// Parameters.Source file.
        /// </summary>
        public MediaCache(IFileManager fileManager) :
            base(TryGetCacheKeyFromMedia)
        {
            FileManager = fileManager;
            MaxCount = 30;
        }

        /// <summary>
        /// When the record yields no key, this returns null without calling factory; otherwise
        /// GetOrAdd decides whether factory is called.
        /// </summary>
        public IMedia? FindOrAdd(MediaRecordSet record, Func<MediaRecordSet, IMedia> factory) =>
            TryGetCacheKeyFromRecord(record, out var key) ?
                GetOrAdd(key, k => factory(record)) :
                null;

        public IMedia? Find(MediaRecordSet records) =>
            TryGetCacheKeyFromRecord(records, out var key) && TryGet(key, out var media) ?
                media :
                null;

        private bool TryGetCacheKeyFromRecord(MediaRecordSet record, out CacheKey key)
        {
            key = default;

            if (record.IsEmpty)
                return false;

            var source = record.MediaSourceRecord;

            var path = source?.GetAbsoluteFilePath();
            if (path is null)
                return false;

            // The UNC form is used whenever FileManager can supply one, before the path is
            // prepared.
            if (FileManager.TryGetUncPath(path, out var uncPath))
                path = uncPath;

            path = FileManager.PreparePath(path);

            // The page number enters the key only for multi-page files: for a prepared path P and
            // page 3 the key is "P:3", while a single-page source keys on P alone.
            if (source is Page p && p.IsMultiPageFile)
            {
                var pageNumber = p.GetPageNumberInFile();
                key = GetCacheKey(path, pageNumber);
            }
            else
            {
                key = GetCacheKey(path);
            }

            // A key that is empty or whitespace counts as no key, so such a record is neither
            // found nor added.
            return !string.IsNullOrWhiteSpace(key.Value);
        }

        private static bool TryGetCacheKeyFromMedia(IMedia? media, out CacheKey key) =>
            TryGetCacheKeyFromFile(media?.Parameters?.Source, out key);

        private static bool TryGetCacheKeyFromFile(IMediaFile? file, out CacheKey key)
        {
            key = default;

            if (file is null)
                return false;

            var path = file.Path;
            if (path is null)
                return false;

            if (file.FileManager.TryGetUncPath(path, out var uncPath))
                path = uncPath;

            path = file.FileManager.PreparePath(path);

            // On this side any IPage adds its page number to the key, whether or not its file
            // holds several pages.
            if (file is IPage p)
            {
                key = GetCacheKey(path, p.PageNumber);
                return true;
            }

            key = GetCacheKey(path);
            return true;
        }

        private static CacheKey GetCacheKey(string path) =>
            new(path);

        private static CacheKey GetCacheKey(string path, int pageNumber) =>
            new($"{path}:{pageNumber}");

        private IFileManager FileManager { get; }

        /// <summary>
        /// The cached media as an observable list, kept in step with every addition and removal,
        /// for views that show what the cache holds.
        /// </summary>
        public IReadOnlyObservableList<IMedia> Items => ItemList;

        private ObservableList<IMedia> ItemList { get; } = new();

        /// <summary>
        /// The added items go into ItemList before the base handler runs, so Items already holds
        /// them when the base logic continues.
        /// </summary>
        protected override void OnItemsAdded(System.Collections.Generic.IReadOnlyList<IMedia> added)
        {
            ItemList.AddRange(added.ToReadOnly());
            base.OnItemsAdded(added);
        }

        protected override void OnItemsRemoved(System.Collections.Generic.IReadOnlyList<IMedia> removed)
        {
            ItemList.RemoveRange(removed.ToReadOnly());
            base.OnItemsRemoved(removed);
        }
    }
}
