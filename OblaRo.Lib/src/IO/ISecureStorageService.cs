using OblaRo.Data;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides access to the platform's secure storage service for encrypting and storing sensitive information.
    /// </summary>
    public interface ISecureStorageService
    {
        /// <summary>
        /// Values are looked up by key; Clear removes the entry and reports whether it was removed.
        /// </summary>
        bool Exists(string key);

        bool Clear(string key);

        string Get(string key);

        /// <summary>
        /// Deserializes the stored value with the given serializer, or with a default one when null
        /// is passed.
        /// </summary>
        TSerialize GetObject<TSerialize>(string key, ISerializer serializer = null)
            where TSerialize : class, ISerializable, new();

        void Set(string key, string value);

        void Set(string key, ISerializable value, ISerializer serializer = null);
    }
}
