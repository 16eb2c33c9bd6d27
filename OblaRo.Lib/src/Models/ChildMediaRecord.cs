/*
 * Defines the shared base for media records that must sit below a parent media record. It holds
 * the barcode number, file name, relative path, source link, flags and attributes. Each setter
 * that sees a real change marks the record dirty and raises change notifications. The barcode text
 * comes from a MediaId built from this record and its parent chain. While a parent is bound, this
 * record listens to the parent's BarcodeChanged, so a parent barcode change is raised again here
 * and flows on to any lower levels. FillSerializableFields maps the stored fields onto these
 * properties.
 */
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class ChildMediaRecord<TSelf, TAttr, TParent, TChild> : CaseRecord<TSelf, TParent, TChild>, IChildMediaRecord<TAttr>
	where TSelf : ChildMediaRecord<TSelf, TAttr, TParent, TChild>, IMediaRecord
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IParentMediaRecord
	where TChild : class, IChildMediaRecord
{
	private string? _relativePath;
	private int _barcodeId;
	private TAttr? _attributes;
	private MediaType _sourceMediaType;
	private MediaType _mediaType;
	private string? _filename;
	private int _flags;
	private string? _sourceId;

	/// <summary>
	/// The setter casts, so assigning a parent that is not a TParent throws InvalidCastException
	/// rather than being ignored.
	/// </summary>
	IParentMediaRecord IChildMediaRecord.Parent
	{
		get => Parent;
		set => Parent = (TParent)value;
	}

	/// <summary>
	/// A new MediaId is built from this record and its parents on every read, so Barcode always
	/// reflects the current parent chain.
	/// </summary>
	public MediaId MediaId => new MediaId(this);
	public override bool IsParentRequired => true;

	public int BarcodeId
	{
		get => _barcodeId;
		set
		{
			// When the value is unchanged, the setter returns here, so no dirty mark and no
			// notification happen.
			if (!Notifier.SetProperty(ref _barcodeId, value, out int previousValue))
			{
				return;
			}

			SetDirty();

			// The barcode-derived notifications are raised before the BarcodeId notification
			// itself.
			OnBarcodeIdChanged(previousValue);
			OnPropertyChanged(nameof(BarcodeId));
		}
	}

	public virtual string? Filename
	{
		get => _filename;
		set
		{
			if (!Notifier.SetProperty(ref _filename, value))
			{
				return;
			}

			SetDirty();

			OnPropertyChanged(nameof(Filename));
		}
	}

	public string? RelativePath
	{
		get => _relativePath;
		set
		{
			// Slashes are stripped from both ends and null becomes an empty string, so "/scans/a\"
			// is stored as "scans/a".
			value = value?.Trim('\\', '/') ?? string.Empty;

			if (!Notifier.SetProperty(ref _relativePath, value))
			{
				return;
			}

			SetDirty();

			OnPropertyChanged(nameof(RelativePath));
		}
	}

	public string? SourceId
	{
		get => _sourceId;
		set
		{
			if (!Notifier.SetProperty(ref _sourceId, value))
			{
				return;
			}

			SetDirty();

			OnPropertyChanged(nameof(SourceId));
		}
	}

	public DatabaseId AttachmentDatabaseId
	{
		get
		{
			// The source's level-one media type selects the type that SourceId is parsed against.
			// A SourceId that fails to parse yields DatabaseId.Empty, and the value is recomputed
			// on each read.
			var type = SourceType.GetL1MediaType().ToType();

			return DatabaseId.TryParse(type, SourceId, out var id)
				? id
				: DatabaseId.Empty;
		}
	}

	public MediaType SourceType
	{
		get => _sourceMediaType;
		set
		{
			if (!Notifier.SetProperty(ref _sourceMediaType, value))
			{
				return;
			}

			SetDirty();
			// This hook does nothing here, so subclasses can react to a new source type.
			OnAttachmentTypeChanged();
			OnPropertyChanged(nameof(SourceType));
		}
	}

	public abstract IMediaSourceRecord MediaSourceRecord { get; }

	public string Barcode => MediaId.ToString();
	/// <summary>
	/// By default GetAdmittedOn takes the parent's value, so a record with no parent counts as not
	/// admitted.
	/// </summary>
	public bool IsAdmitted => GetAdmittedOn().HasValue;

	public virtual DateTime? AdmittedOn => GetAdmittedOn();

	public int Flags
	{
		get => _flags;
		set
		{
			if (!Notifier.SetProperty(ref _flags, value))
			{
				return;
			}

			SetDirty();

			OnPropertyChanged(nameof(Flags));
		}
	}

	public MediaType MediaType
	{
		get => _mediaType;
		set
		{
			Guard.IsTrue(value == _mediaType, "isNotChangingMediaType");

			if (!Notifier.SetProperty(ref _mediaType, value))
			{
				return;
			}

			SetDirty();
			OnPropertyChanged(nameof(MediaType));
		}
	}

	public TAttr? Attributes
	{
		get => _attributes;
		// Only the field is set here: the setter does not mark the record dirty or raise
		// OnPropertyChanged itself.
		set => Notifier.SetProperty(ref _attributes, value);
	}

	IMediaAttributes? IMediaRecord.Attributes => Attributes;

	public event EventHandler? BarcodeChanged;

	protected ChildMediaRecord(MediaType mediaType, IDataContext dataContext)
		: base(dataContext)
	{
		_mediaType = mediaType;
	}

	public virtual string GetLabel(IMediaLabelSettings? settings = null)
		=> Name ?? string.Empty;

	/// <summary>
	/// The attributes are created lazily, and the new instance is stored so later calls return the
	/// same object.
	/// </summary>
	public TAttr GetAttributes()
	{
		var attr = Attributes;

		if (attr == null)
		{
			attr = new TAttr();
			Attributes = attr;
		}

		return attr;
	}

	public override string ToString()
	{
		return $"{{{GetType().Name} {MediaId} 0x{GetHashCode():X8}";
	}

	public override bool CanHaveParent(IRecord parent)
	{
		if (!base.CanHaveParent(parent))
		{
			return false;
		}

		// A parent that is not a parent media record gives null, and null never equals this
		// record's type, so it is refused.
		MediaType? parentType = (parent is IParentMediaRecord parentMedia)
			? parentMedia.MediaType.GetChildMediaType()
			: null;

		var thisType = MediaType;

		return (parentType == thisType);
	}

	protected virtual DateTime? GetAdmittedOn()
		=> Parent?.AdmittedOn;

	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// The attributes are stored under the field name "Options". MediaType is restored through
		// its guarded setter, so a loaded value meets the same check as any other assignment.
		fields.ForType<ChildMediaRecord<TSelf, TAttr, TParent, TChild>>()
			.Add(nameof(MediaType), r => (int)r.MediaType, (r, v) => r.MediaType = (MediaType)v)
			.Add(nameof(Flags), r => r.Flags, (r, v) => r.Flags = v)
			.Add(nameof(Filename), r => r.Filename, (r, v) => r.Filename = v)
			.Add(nameof(BarcodeId), r => r.BarcodeId, (r, v) => r.BarcodeId = v)
			.Add(nameof(SourceId), r => r.SourceId, (r, v) => r.SourceId = v)
			.Add(nameof(SourceType), r => (int)r.SourceType, (r, v) => r.SourceType = (MediaType)v)
			.Add("Options", r => r.Attributes, (r, v) => r.Attributes = v);
	}

	protected override void BindParent(TParent parent)
	{
		base.BindParent(parent);

		// This pairs with the unsubscribe in UnbindParent, so a parent that is replaced stops
		// forwarding barcode changes.
		parent.BarcodeChanged += HandleParentBarcodeChanged;
	}

	protected override void UnbindParent(TParent parent)
	{
		base.UnbindParent(parent);

		parent.BarcodeChanged -= HandleParentBarcodeChanged;
	}

	protected override void OnParentChanged()
	{
		// A new parent changes the MediaId, so listeners to DatabaseId and Barcode are both told.
		base.OnParentChanged();

		OnDatabaseIdChanged();
		OnBarcodeChanged();
	}

	protected virtual void OnBarcodeIdChanged(int previousValue)
	{
		OnBarcodeChanged();
	}

	/// <summary>
	/// This path is reached from BarcodeId changes, from parent changes and from the parent's own
	/// BarcodeChanged event.
	/// </summary>
	protected virtual void OnBarcodeChanged()
	{
		OnPropertyChanged(nameof(Barcode));
		Notifier.RaiseEvent(BarcodeChanged);
	}

	protected override void OnPrimaryKeyChanged(int value, int previousValue)
	{
		base.OnPrimaryKeyChanged(value, previousValue);
		OnDatabaseIdChanged();
	}

	protected virtual void OnDatabaseIdChanged()
	{
		OnPropertyChanged(nameof(DatabaseId));
	}

	protected virtual void OnAttachmentTypeChanged()
	{
	}

	private void HandleParentBarcodeChanged(object? sender, EventArgs e)
	{
		OnBarcodeChanged();
	}
}
