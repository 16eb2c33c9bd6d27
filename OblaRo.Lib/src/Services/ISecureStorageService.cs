/*
 * Key-based store for strings and serializable objects, with existence checks and clearing.
 * Callers can pass an optional ISerializer for object reads and writes.
 */
using OblaRo.IO;

namespace OblaRo.Services;

public interface ISecureStorageService
{
    bool Exists(string key);
    bool Clear(string key);
    string Get(string key);
    TSerialize GetObject<TSerialize>(string key, ISerializer? serializer = null) where TSerialize : class, ISerializable, new();
    void Set(string key, string value);
    void Set(string key, ISerializable value, ISerializer? serializer = null);
}
