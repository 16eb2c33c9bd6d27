/*
 * Stores string and serialized values per key as files in user- and application-scoped isolated
 * storage, passed through the subclass's Encrypt and Decrypt. Each key maps to a file named by the
 * hex MD5 hash of the key, inside a folder named by the hash of a fixed string. Writes go from
 * value to UTF-8 bytes to Encrypt to file, reads reverse that, and objects go through an
 * ISerializer to and from a string first. The extension methods turn a missing or unreadable value
 * into false instead of an exception.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Utils;
using OblaRo.Extensions;

namespace OblaRo.IO
{
    public abstract class SecureStorageService : ServiceBase, ISecureStorageService
    {
        public SecureStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            DataContext = dataContext;
        }

        /// <summary>
        /// Decrypt must exactly undo Encrypt, since values are stored only in transformed form and
        /// read back as UTF-8.
        /// </summary>
        protected abstract byte[] Encrypt(byte[] bytes);

        protected abstract byte[] Decrypt(byte[] bytes);

        protected IDataContext DataContext { get; }
        
        private string KeyFolderPath { get; } = CryptoHelper.Hash_MD5("__keyed__").ToHex();

        /// <summary>
        /// Returns true only when a file for the key existed and was deleted; an absent key returns
        /// false.
        /// </summary>
        public bool Clear(string key)
        {
            using (var storage = GetStore())
            {
                var path = GetKeyPath(key);
                if (storage.FileExists(path))
                {
                    storage.DeleteFile(path);
                    return true;
                }
            }

            return false;
        }

        public bool Exists(string key)
        {
            using (var storage = GetStore())
            {
                var path = GetKeyPath(key);
                return storage.FileExists(path);
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when nothing was stored under the key; use Exists or TryGet
        /// first to avoid that.
        /// </summary>
        public string Get(string key)
        {
            var encryptedValue = ReadFile(GetKeyPath(key));
            return DecryptAsString(encryptedValue);
        }

        /// <summary>
        /// Falls back to the data context's serializer when none is given, so reads must use the
        /// same serializer as the matching Set. Returns null when the stored text deserializes to
        /// an empty value.
        /// </summary>
        public TSerialize GetObject<TSerialize>(string key, ISerializer serializer = null) where TSerialize : class, ISerializable, new()
        {
            serializer = serializer ?? DataContext.DataSerializer;

            var encryptedValue = ReadFile(GetKeyPath(key));
            var decryptedValue = DecryptAsString(encryptedValue);
            return serializer.DeserializeObject<TSerialize>(decryptedValue);
        }

        public void Set(string key, string value)
        {
            WriteFile(GetKeyPath(key), Encrypt(value));
        }

        public void Set(string key, ISerializable value, ISerializer serializer = null)
        {
            serializer = serializer ?? DataContext.DataSerializer;
            var serializedValue = serializer.Serialize(value);

            Set(key, serializedValue);
        }

        private byte[] ReadFile(string path)
        {
            using (var storage = GetStore())
            {
                if (!storage.FileExists(path))
                {
                    throw new FileNotFoundException("The file was not found.", path);
                }

                using (var isolatedStream = new IsolatedStorageFileStream(path, FileMode.Open, storage))
                using (var memoryStream = new MemoryStream())
                {
                    isolatedStream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file at the path. Bytes are written as given, so
        /// callers pass them already encrypted.
        /// </summary>
        public void WriteFile(string path, byte[] bytes)
        {
            using (var storage = GetStore())
            using (var iStream = new IsolatedStorageFileStream(path, FileMode.Create, storage))
            {
                iStream.Write(bytes, 0, bytes.Length);
            }
        }

        protected byte[] Encrypt(string value)
        {
            return Encrypt(Encoding.UTF8.GetBytes(value));
        }

        protected string DecryptAsString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(Decrypt(bytes));
        }
        
        private IsolatedStorageFile GetStore()
        {
            // A new store handle is opened on each call and disposed by the caller's using block.
            // The key folder is created on first use so that file paths under it resolve.
            var fileStore = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Application, null, null);
            if (!fileStore.DirectoryExists(KeyFolderPath))
            {
                fileStore.CreateDirectory(KeyFolderPath);
            }

            return fileStore;
        }

        private string GetKeyPath(string key)
        {
            return Path.Combine(KeyFolderPath, GenerateKeyFileName(key));
        }

        private string GenerateKeyFileName(string key)
        {
            return CryptoHelper.Hash_MD5(key).ToHex();
        }
    }

    public static class SecureStorageServiceExtensions
    {
        /// <summary>
        /// Any exception while reading or deserializing is swallowed and reported as false with a
        /// null value.
        /// </summary>
        public static bool TryGetObject<TSerialize>(this ISecureStorageService storage, string key, out TSerialize value, ISerializer serializer = null) where TSerialize : class, ISerializable, new()
        {
            if (storage.Exists(key))
            {
                try
                {
                    value = storage.GetObject<TSerialize>(key, serializer);
                    return true;
                }
                catch
                {
                }
            }

            value = default(TSerialize);
            return false;
        }

        public static bool TryGet(this ISecureStorageService storage, string key, out string value)
        {
            if (storage.Exists(key))
            {
                try
                {
                    value = storage.Get(key);
                    return true;
                }
                catch
                {
                }
            }

            // On failure the out value is an empty string rather than null.
            value = String.Empty;
            return false;
        }
    }
}
