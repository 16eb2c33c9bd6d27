// Stand-in for the SoftwareKey licensing client (not served by the package registry).
namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// The author's encryption key of the licence files: the key envelope and the key as issued.
    /// The stand-in keeps them and decrypts nothing with them.
    /// </summary>
    public class AuthorEncryptionKey
    {
        public AuthorEncryptionKey(string envelope, string key, bool envelopeIsKey)
        {
            Envelope = envelope;
            Key = key;
            EnvelopeIsKey = envelopeIsKey;
        }

        public string Envelope { get; }

        public string Key { get; }

        public bool EnvelopeIsKey { get; }
    }
}
