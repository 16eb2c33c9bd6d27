/*
 * Registers the JSON serializer as the single shared settings serializer. It adds no behaviour of
 * its own, so settings are written exactly as the base JSON serializer writes them.
 */
using OblaRo.IO.Formats;

namespace OblaRo.IO
{
    /// <summary>
    /// Serializes collections of settings.
    /// </summary>
    /// <seealso cref="OblaRo.IO.JsonSerializer" />
    /// <seealso cref="OblaRo.IO.ISettingsSerializer" />
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISettingsSerializer))]
    public class SettingsSerializer : JsonSerializer, ISettingsSerializer
    {
        #region Init / Cleanup

        public SettingsSerializer()
            : base()
        {

        }

        #endregion // Init / Cleanup
    }
}
