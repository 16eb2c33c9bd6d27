/*
 * Stores string values and serializable objects under string keys as encrypted files in the
 * isolated store scoped to the current user and application. Each key is hashed into a file name
 * inside one folder whose name is itself a hash of a constant. Every operation opens its own store
 * handle through GetStore, which also creates that folder if it is missing. Writes go from value
 * through optional serialization, UTF-8 bytes and the subclass's Encrypt to a file, and reads
 * follow the same steps in reverse. The Try extensions wrap reads so that a missing key or any
 * failure gives false instead of an exception.
 */
using System.IO.IsolatedStorage;
using OblaRo.IO;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo.Services;

public interface ISecureStorageService : IService
{
    bool Clear(string key);
    bool Exists(string key);
    string Get(string key);
    TSerialize GetObject<TSerialize>(string key, ISerializer? serializer = null) where TSerialize : class, ISerializable, new();
    void Set(string key, string value);
    void Set(string key, ISerializable value, ISerializer? serializer = null);
}

public static class SecureStorageServiceExtensions
{
    /// <summary>
    /// Returns false with a null value when the key is absent or when reading, decrypting or
    /// deserializing throws, because the empty catch swallows every exception type.
    /// </summary>
    public static bool TryGetObject<TSerialize>(this ISecureStorageService storage, string key, out TSerialize value, ISerializer? serializer = null)
        where TSerialize : class, ISerializable, new()
    {
        if (storage.Exists(key))
            try
            {
                value = storage.GetObject<TSerialize>(key, serializer);
                return true;
            }
            catch
            {
            }

        value = default!;
        return false;
    }

    /// <summary>
    /// Follows the same pattern as TryGetObject, but a miss leaves value as an empty string rather
    /// than null.
    /// </summary>
    public static bool TryGet(this ISecureStorageService storage, string key, out string value)
    {
        if (storage.Exists(key))
            try
            {
                value = storage.Get(key);
                return true;
            }
            catch
            {
            }

        value = string.Empty;
        return false;
    }
}

public abstract class SecureStorageService : ServiceBase, ISecureStorageService
{
    /// <summary>
    /// Computed once per instance, and every key file lives in this one folder.
    /// </summary>
    private string KeyFolderPath { get; } = CryptoHelper.Hash_MD5("__keyed__").ToHex();

    protected IDataContext DataContext { get; }

    public SecureStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        DataContext = dataContext;
    }

    /// <summary>
    /// Returns true only if a file existed and was deleted, so clearing a missing key does nothing
    /// and returns false.
    /// </summary>
    public bool Clear(string key)
    {
        using var store = GetStore();
        var path = GetKeyPath(key);
        if (store.FileExists(path))
        {
            store.DeleteFile(path);
            return true;
        }

        return false;
    }

    public bool Exists(string key)
    {
        using var store = GetStore();
        var path = GetKeyPath(key);
        return store.FileExists(path);
    }

    public string Get(string key)
    {
        // Throws FileNotFoundException from ReadFile when the key was never set.
        return DecryptAsString(ReadFile(GetKeyPath(key)));
    }

    public TSerialize GetObject<TSerialize>(string key, ISerializer? serializer = null)
        where TSerialize : class, ISerializable, new()
    {
        // This must be the same serializer Set used, because the text is only decrypted here and
        // its format is never checked.
        serializer ??= DataContext.DataSerializer;
        return serializer.DeserializeObject<TSerialize>(DecryptAsString(ReadFile(GetKeyPath(key))))!;
    }

    public void Set(string key, string value)
    {
        // FileMode.Create overwrites any earlier value stored for the same key.
        WriteFile(GetKeyPath(key), Encrypt(value));
    }

    public void Set(string key, ISerializable value, ISerializer? serializer = null)
    {
        serializer ??= DataContext.DataSerializer;
        var serialized = serializer.Serialize(value);
        Set(key, serialized);
    }

    protected abstract byte[] Encrypt(byte[] bytes);
    protected abstract byte[] Decrypt(byte[] bytes);

    private byte[] ReadFile(string path)
    {
        using var store = GetStore();

        if (!store.FileExists(path))
        {
            throw new FileNotFoundException("The file was not found.", path);
        }

        using var isoStream = new IsolatedStorageFileStream(path, FileMode.Open, store);
        using var tempStream = new MemoryStream();
        isoStream.CopyTo(tempStream);
        return tempStream.ToArray();
    }

    public void WriteFile(string path, byte[] bytes)
    {
        using var store = GetStore();
        using var userStream = new IsolatedStorageFileStream(path, FileMode.Create, store);
        userStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Both string helpers use UTF-8, so a value comes back unchanged only if Decrypt exactly
    /// reverses Encrypt.
    /// </summary>
    protected byte[] Encrypt(string value) => Encrypt(System.Text.Encoding.UTF8.GetBytes(value));
    protected string DecryptAsString(byte[] bytes) => System.Text.Encoding.UTF8.GetString(Decrypt(bytes));

    private IsolatedStorageFile GetStore()
    {
        // The caller owns the returned handle and disposes it through using.
        var store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Application, null, null);

        if (!store.DirectoryExists(KeyFolderPath))
        {
            store.CreateDirectory(KeyFolderPath);
        }

        return store;
    }

    private string GetKeyPath(string key) => System.IO.Path.Combine(KeyFolderPath, GenerateKeyFileName(key));
    /// <summary>
    /// The file name depends only on the key, so Set and Get with the same key reach the same file
    /// without any index, and the key's own text never appears in the store.
    /// </summary>
    private string GenerateKeyFileName(string key) => CryptoHelper.Hash_MD5(key).ToHex();
}
