/*
 * Three database synchronization modes, with Normal as the zero default value.
 */
namespace OblaRo.Settings
{
    public enum DatabaseSynchronizationMode
    {
        Normal = 0,
        Full = 1,
        Off = 2
    }
}
