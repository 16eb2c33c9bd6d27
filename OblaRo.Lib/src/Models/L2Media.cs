/*
 * Defines the abstract second-level media record that sits under an L1 parent, linked through
 * L1Id, and adds a wait time, a Bates number and an admission date. Its setters follow the same
 * skip-if-unchanged, mark-dirty, notify pattern. WaitSeconds and WaitTime are two views of one
 * TimeSpan field. Flags reinterprets the base integer flag value as L2Flags.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

/// <summary>
///   L2 layer media record.
/// </summary>
public abstract class L2Media<TSelf, TAttr, TParent, TChild> : ChildMediaRecord<TSelf, TAttr, TParent, TChild>, IL2Media<TSelf, TParent, TChild>
	where TSelf : L2Media<TSelf, TAttr, TParent, TChild>
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IL1Media<TParent, TSelf>
	where TChild : class, IL3Media
{
	#region Fields

	private TimeSpan _waitTime;
	private string? _batesNumber;
	private int _l1Id;
	private DateTime? _admittedOn;

	#endregion
	#region Constructors

	protected L2Media(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
	{
		// New records start with an 8-second wait. OnAttachmentTypeChanged later resets it to 0
		// for audiovisual sources.
		WaitSeconds = 8;
	}

	#endregion
	#region Methods

	public override string GetLabel(IMediaLabelSettings? labelSettings = null)
	{
		labelSettings ??= new MediaTreeSettings();

		return MediaRecord.GetLabel(this, labelSettings.L2LabelFields);
	}

	/// <summary>
	/// The raw value is cast to L2Flags, and the check is true only when all of its bits are set.
	/// </summary>
	public bool HasMediaFlag(uint flag) => Flags.HasFlag((L2Flags) flag);

	/// <inheritdoc />
	protected override DateTime? GetAdmittedOn() => _admittedOn;

	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// L1Id is marked DataKeyField.ParentForeignKey, which ties this record to its L1 parent in
		// storage.
		fields.ForType<L2Media<TSelf, TAttr, TParent, TChild>>()
			.Add(nameof(L1Id), r => r.L1Id, (r, v) => r.L1Id = v, DataKeyField.ParentForeignKey)
			.Add(nameof(RelativePath), r => r.RelativePath, (r, v) => r.RelativePath = v)
			.Add(nameof(WaitSeconds), r => r.WaitSeconds, (r, v) => r.WaitSeconds = v)
			.Add(nameof(BatesNumber), r => r.BatesNumber, (r, v) => r.BatesNumber = v)
			.Add(nameof(AdmittedOn), r => r.AdmittedOn, (r, v) => r.AdmittedOn = v);
	}

	/// <inheritdoc />
	protected override void OnAttachmentTypeChanged()
	{
		base.OnAttachmentTypeChanged();

		// Runs after the base handling, so an audiovisual source always ends with a zero wait.
		if (SourceType.IsAudiovisualType())
			WaitSeconds = 0;
	}

	#endregion
	#region Properties

	IL1Media IL2Media.Parent
	{
		get => Parent;
		// The cast throws if the value is not a TParent.
		set => Parent = (TParent) value;
	}

	/// <summary>
	/// Alias for L1Id, used by the generic parent-child code.
	/// </summary>
	public override int ParentPrimaryKey
	{
		get => L1Id;
		set => L1Id = value;
	}

	public int L1Id
	{
		get => _l1Id;
		set
		{
			if (!Notifier.SetProperty(ref _l1Id, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public double WaitSeconds
	{
		get => WaitTime.TotalSeconds;
		// Converted through milliseconds, so setting 8 stores 8000 ms. The WaitTime setter raises
		// notifications for both properties.
		set => WaitTime = TimeSpan.FromMilliseconds(value * 1000);
	}

	public TimeSpan WaitTime
	{
		get => _waitTime;
		set
		{
			if (!Notifier.SetProperty(ref _waitTime, value, out _))
				return;

			SetDirty();

			OnPropertyChanged(nameof(WaitSeconds));
			OnPropertyChanged();
		}
	}

	public string? BatesNumber
	{
		get => _batesNumber;
		set
		{
			// Trimming happens before comparing, so whitespace-only differences are not treated as
			// changes, and null stays null.
			if (!Notifier.SetProperty(ref _batesNumber, value?.Trim(), out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public DateTime? AdmittedOn
	{
		// Reads through GetAdmittedOn so that subclass overrides decide the value, while the
		// setter always writes the local field.
		get => GetAdmittedOn();
		set
		{
			if (!Notifier.SetProperty(ref _admittedOn, value, out _))
				return;

			SetDirty();

			OnPropertyChanged(nameof(IsAdmitted));
			OnPropertyChanged();
		}
	}

	public new L2Flags Flags
	{
		// Shares the base integer flag storage and only reinterprets it as L2Flags.
		get => (L2Flags) base.Flags;
		set => base.Flags = (int) value;
	}

	#endregion
}
