/*
 * Database options: timeout, journal mode, change-polling interval and an optimize-on-open flag,
 * each set through Notifier. The constructor calls SetDefaults. Sealing SetDefaults means a
 * subclass cannot override it, so no subclass code runs from the constructor through this call.
 * IsEquivalent compares the two time spans with the IsEquivalent extension and the other two
 * values exactly. CopyTo copies all four values.
 */
using OblaRo.Extensions;

namespace OblaRo.Settings;

public class DatabaseSettings : Settings<DatabaseSettings>
{
	public DatabaseSettings()
	{
		SetDefaults();
	}

	private TimeSpan _timeout;
	public TimeSpan Timeout
	{
		get => _timeout;
		set => Notifier.SetProperty(ref _timeout, value);
	}

	private DatabaseJournalMode _journalMode;
	public DatabaseJournalMode JournalMode
	{
		get => _journalMode;
		set => Notifier.SetProperty(ref _journalMode, value);
	}

	private TimeSpan _changePollingInterval;
	public TimeSpan ChangePollingInterval
	{
		get => _changePollingInterval;
		set => Notifier.SetProperty(ref _changePollingInterval, value);
	}

	private bool _autoOptimizeOnOpen;
	public bool AutoOptimizeOnOpen
	{
		get => _autoOptimizeOnOpen;
		set => Notifier.SetProperty(ref _autoOptimizeOnOpen, value);
	}

	public sealed override void SetDefaults()
	{
		ChangePollingInterval = Constants.CaseDatabasePollingIntervalDefault;
		// The default timeout is 30 seconds. The polling interval comes from a shared constant.
		Timeout = TimeSpan.FromSeconds(30);
		JournalMode = DatabaseJournalMode.Delete;
		AutoOptimizeOnOpen = false;
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		// Null, or any object that is not DatabaseSettings, is never equivalent.
		if (other is not DatabaseSettings that)
			return false;

		// Compare Time Spans
		if (!ChangePollingInterval.IsEquivalent(that.ChangePollingInterval)) return false;
		if (!Timeout.IsEquivalent(that.Timeout)) return false;

		// Compare Properties
		if (JournalMode != that.JournalMode) return false;
		if (AutoOptimizeOnOpen != that.AutoOptimizeOnOpen) return false;

		return true;
	}

	public override void CopyTo(DatabaseSettings destination, bool deepCopy = false)
	{
		destination.Timeout = Timeout;
		destination.JournalMode = JournalMode;
		destination.ChangePollingInterval = ChangePollingInterval;
		destination.AutoOptimizeOnOpen = AutoOptimizeOnOpen;
	}
}
