/*
 * Converts database settings to and from a serializable form. CopyTo applies only the values that
 * can be read back and leaves the rest of the destination unchanged.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType( "DatabaseSettings" )]
public class DatabaseSettingsDto : DataTransferObject<DatabaseSettings>
{
    public DatabaseSettingsDto()

    { }


    public DatabaseSettingsDto( DatabaseSettings s )
    {
        Timeout = Dto.Create( s.Timeout );
        JournalMode = Dto.Create( s.JournalMode );
        // TimeSpan.MaxValue is written as the marker -1 instead of its seconds count; any other
        // interval is stored in seconds, so 30 s is stored as 30.
        ChangePollingInterval = s.ChangePollingInterval == TimeSpan.MaxValue
            ? Dto.Create( (double)-1 )
            : Dto.Create( s.ChangePollingInterval.TotalSeconds );

        AutoOptimizeOnOpen = Dto.Create( s.AutoOptimizeOnOpen );
    }


    public override void CopyTo( DatabaseSettings destination, bool deepCopy = false )
    {
        if ( Timeout.TryGetValue( out var timeout ) )
            destination.Timeout = timeout;
        // Decoding mirrors the constructor: exactly -1 restores TimeSpan.MaxValue, and any other
        // number, other negatives included, goes through TimeSpan.FromSeconds.
        if ( ChangePollingInterval.TryGetValue( out var changePollingIntervalSeconds ) )
            destination.ChangePollingInterval = changePollingIntervalSeconds == -1
                ? TimeSpan.MaxValue
                : TimeSpan.FromSeconds( changePollingIntervalSeconds );
        if ( AutoOptimizeOnOpen.TryGetValue( out var autoOptimizeOnOpen ) )
            destination.AutoOptimizeOnOpen = autoOptimizeOnOpen;
        if ( JournalMode.TryGetValue( out var journalMode ) ) destination.JournalMode = journalMode;
    }


    /// <summary>
    /// Timeout is held as a TimeSpan value directly, unlike the polling interval, which is held in
    /// seconds.
    /// </summary>
    public ValueDto<TimeSpan>? Timeout { get; set; }

    public ValueDto<DatabaseJournalMode>? JournalMode { get; set; }

    public ValueDto<bool>? AutoOptimizeOnOpen { get; set; }

    public ValueDto<double>? ChangePollingInterval { get; set; }
} // class DatabaseSettingsDto
