/*
 * Database journal modes numbered from 0, with Default set apart as -1.
 */
namespace OblaRo.Settings
{
    public enum DatabaseJournalMode
    {
        Default = -1,
        Delete = 0,
        Persist = 1,
        Off = 2,
        Truncate = 3,
        Memory = 4,
        WriteAheadLog = 5
    }
}
