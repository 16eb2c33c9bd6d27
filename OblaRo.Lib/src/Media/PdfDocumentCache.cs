/*
 * Caches PDF documents keyed by file path, with MaxCount set to 1. Documents and lookups both
 * derive the key from the path. A null or empty path yields no key, so FindOrAdd returns null
 * without calling the factory. The factory receives the original path, not the key.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public sealed class PdfDocumentCache : ReferenceHoldingCache<IPdfDocument>
{
    public PdfDocumentCache() : base(TryGetCacheKeyFromDocument)
    {
        MaxCount = 1;
    }

    public IPdfDocument? FindOrAdd(string path, Func<string, IPdfDocument?> factory)
    {
        if (TryGetCacheKeyFromPath(path, out var key))
        {
            return GetOrAdd(key, k => factory(path));
        }

        return null;
    }

    private static bool TryGetCacheKeyFromDocument(IPdfDocument document, out CacheKey key)
    {
        return TryGetCacheKeyFromPath(document.Path, out key);
    }

    private static bool TryGetCacheKeyFromPath(string path, out CacheKey key)
    {
        if (string.IsNullOrEmpty(path))
        {
            key = default;
            return false;
        }

        key = new CacheKey(path);
        return true;
    }
}
