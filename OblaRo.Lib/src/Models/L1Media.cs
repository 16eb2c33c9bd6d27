/*
 * Defines the abstract top-level media record, which holds an identifier, file name, relative
 * path, source, admission date, flag bits and an attribute object as change-notifying properties.
 * Most setters go through Notifier.SetProperty and return early when the value is unchanged.
 * Otherwise they mark the record dirty and raise notifications, including for derived properties
 * such as Barcode, IsAdmitted and IsHidden. FillSerializableFields maps these properties to named
 * storage fields so the data layer can read and write them. Subclasses can customise labels, Id
 * normalisation and the filename hook through the virtual members.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class L1Media<TSelf, TAttr, TChild> : CaseRecord<TSelf, TChild>, IL1Media<TSelf, TChild>
	where TSelf : L1Media<TSelf, TAttr, TChild>
	where TAttr : MediaAttributes<TAttr>, new()
	where TChild : class, IL2Media
{
	#region Fields

	private string? _id;
	private string? _relativePath;
	private string? _filename;
	private TAttr? _options;
	private L1Flags _flags;
	private string? _registeredFrom;
	/// <summary>
	/// Set by the constructor and kept fixed, because the MediaType setter rejects any different
	/// value.
	/// </summary>
	private MediaType _mediaType;
	private DateTime? _admittedOn;

	#endregion
	#region Constructors

	protected L1Media(MediaType mediaType, IDataContext dataContext) : base(dataContext)
	{
		_mediaType = mediaType;
	}

	#endregion
	#region Methods

	public virtual string GetLabel(IMediaLabelSettings? labelSettings = null)
	{
		// When no settings are passed, a fresh MediaTreeSettings supplies the L1 label field list.
		labelSettings ??= new MediaTreeSettings();

		return MediaRecord.GetLabel(this, labelSettings.L1LabelFields);
	}

	/// <summary>
	/// Creates and stores an empty TAttr on first use, so callers never get null and later calls
	/// return that same instance.
	/// </summary>
	public TAttr GetAttributes()
	{
		TAttr options = Attributes;

		if (options is null)
		{
			options = new TAttr();

			Attributes = options;
		}

		return options;
	}

	/// <summary>
	/// The hash code is padded to eight uppercase hex digits, so 255 is shown as 0x000000FF.
	/// </summary>
	public override string ToString() => $"{{{GetType().Name} {MediaId} 0x{GetHashCode():X8}}}";

	/// <summary>
	/// The raw value is cast to L1Flags, and HasFlag is true only when every bit of it is set in
	/// Flags, so a zero argument is always true.
	/// </summary>
	public bool HasMediaFlag(uint flag) => Flags.HasFlag((L1Flags) flag);

	/// <summary>
	/// Exposes the typed GetChildren result through the non-generic interface.
	/// </summary>
	async Task<IReadOnlyArray<IL2Media>> IL1Media.GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection) => await GetChildren(repo, doNotUseChildCollection);

	/// <inheritdoc />
	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// Id is stored under "ID" and Attributes under "Options", while MediaType and Flags are
		// stored as int and cast back on load. Loading MediaType goes through its setter, so a
		// stored type that differs from the constructor's type trips the guard.
		fields.ForType<L1Media<TSelf, TAttr, TChild>>()
			.Add("ID", r => r.Id, (r, v) => r.Id = v)
			.Add(nameof(MediaType), r => (int) r.MediaType, (r, v) => r.MediaType = (MediaType) v)
			.Add(nameof(Filename), r => r.Filename, (r, v) => r.Filename = v)
			.Add(nameof(RelativePath), r => r.RelativePath, (r, v) => r.RelativePath = v)
			.Add(nameof(RegisteredFrom), r => r.RegisteredFrom, (r, v) => r.RegisteredFrom = v)
			.Add(nameof(AdmittedOn), r => r.AdmittedOn, (r, v) => r.AdmittedOn = v)
			.Add(nameof(Flags), r => (int) r.Flags, (r, v) => r.Flags = (L1Flags) v)
			.Add("Options", r => r.Attributes, (r, v) => r.Attributes = v);
	}

	/// <summary>
	/// Every Id assignment is normalised here before it is compared with the current value.
	/// </summary>
	protected virtual string PrepareId(string id) => BarcodeHelper.CleanBarcode(id, false, true);

	#endregion
	#region Event handling

	protected virtual void OnFilenameChanged()
	{
	}

	public event EventHandler? BarcodeChanged;

	/// <summary>
	/// Barcode is derived from Id, so its listeners and BarcodeChanged subscribers are notified
	/// here. Overrides should call base to keep them informed.
	/// </summary>
	protected virtual void OnIdChanged(string previousValue)
	{
		OnPropertyChanged(nameof(Barcode));
		Notifier.RaiseEvent(BarcodeChanged, false);
	}

	#endregion
	#region Properties

	public abstract IMediaSourceRecord MediaSourceRecord { get; }

	public string? Id
	{
		get => _id;
		set
		{
			// Because normalising happens before comparing, two inputs that clean to the same
			// string count as no change.
			value = PrepareId(value);

			if (!Notifier.SetProperty(ref _id, value, out string? previousValue))
				return;

			SetDirty();

			OnIdChanged(previousValue);
			OnPropertyChanged();
		}
	}

	public string? Filename
	{
		get => _filename;
		set
		{
			if (!Notifier.SetProperty(ref _filename, value, out _))
				return;

			SetDirty();

			OnFilenameChanged();
			OnPropertyChanged();
		}
	}

	public string? RelativePath
	{
		get => _relativePath;
		set
		{
			// Leading and trailing slashes and backslashes are stripped and null becomes empty, so
			// "/a/b\" is stored as "a/b".
			value = value?.Trim('\\', '/') ?? string.Empty;

			if (!Notifier.SetProperty(ref _relativePath, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public string? RegisteredFrom
	{
		get => _registeredFrom;
		set
		{
			if (!Notifier.SetProperty(ref _registeredFrom, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// The base returns null. L2Media overrides it to return its own stored admission date.
	/// </summary>
	protected virtual DateTime? GetAdmittedOn() => default;

	/// <summary>
	/// An unset Id yields an empty string here rather than null.
	/// </summary>
	public string? Barcode => Id ?? string.Empty;

	/// <summary>
	/// A new MediaId is built from this record on every read.
	/// </summary>
	public MediaId MediaId => new(this);

	public MediaType MediaType
	{
		get => _mediaType;
		set
		{
			// MediaType is fixed by the constructor, so assigning a different value fails this
			// guard at error level. Assigning the same value passes, and SetProperty then sees no
			// change.
			Guard.IsTrue(value == _mediaType, "isNotChangingMediaType", null, LogLevel.Error, nameof(MediaType));

			if (!Notifier.SetProperty(ref _mediaType, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public DateTime? AdmittedOn
	{
		get => _admittedOn;
		set
		{
			if (!Notifier.SetProperty(ref _admittedOn, value, out _))
				return;

			SetDirty();

			// IsAdmitted is computed from AdmittedOn, so it is notified as well.
			OnPropertyChanged(nameof(IsAdmitted));
			OnPropertyChanged();
		}
	}

	public bool IsAdmitted => AdmittedOn.HasValue;

	/// <summary>
	/// Reads and writes a single bit of Flags. The setter goes through Flags, so marking dirty and
	/// the Flags notifications come from there.
	/// </summary>
	public bool IsHidden
	{
		get => (Flags & L1Flags.IsHidden) == L1Flags.IsHidden;
		set
		{
			if (value)
				Flags |= L1Flags.IsHidden;
			else
				Flags &= ~L1Flags.IsHidden;

			OnPropertyChanged();
		}
	}

	public L1Flags Flags
	{
		get => _flags;
		set
		{
			if (!Notifier.SetProperty(ref _flags, value, out _))
				return;

			SetDirty();

			// IsHidden and "IsFileShared" are raised because they depend on Flags bits.
			OnPropertyChanged(nameof(IsHidden));
			OnPropertyChanged("IsFileShared");
			OnPropertyChanged();
		}
	}

	public TAttr? Attributes
	{
		get => _options;
		// Assigning Attributes only raises a notification and does not call SetDirty.
		set => Notifier.SetProperty(ref _options, value);
	}

	IMediaAttributes? IMediaRecord.Attributes => Attributes;

	#endregion
}
