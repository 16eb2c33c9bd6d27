/*
 * Defines the abstract leaf media record under an L3 parent, which has no children (INoMedia) and
 * holds a start time and a page/line position. Page and Line are the stored values, and PageLine
 * and PgLn are views over them. A change to either recomputes the default name as "Page:Line".
 * Serialisation stores L3Id as the parent foreign key, plus Start and the packed PgLn under
 * "PGLN".
 */
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class L4Media<TSelf, TAttr, TParent> : ChildMediaRecord<TSelf, TAttr, TParent, INoMedia>, IL4Media<TSelf, TParent>
	where TSelf : L4Media<TSelf, TAttr, TParent>
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IL3Media, IParentRecord<TParent, TSelf>
{
	#region Fields

	private int _page;
	private int _line;
	private TimeSpan _startTime;
	private int _l3Id;

	#endregion
	#region Constructors

	protected L4Media(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
	{
	}

	#endregion
	#region Methods

	public override string GetLabel(IMediaLabelSettings? labelSettings = null)
	{
		labelSettings ??= new MediaTreeSettings();

		return MediaRecord.GetLabel(this, labelSettings.L4LabelFields);
	}

	/// <inheritdoc />
	public override bool SetDefaultName()
	{
		string? newName = $"{Page}:{Line}";

		if (Name == newName)
			return false;

		Name = newName;

		return true;
	}

	/// <summary>
	/// The raw value is cast to L4Flags, and the check is true only when all of its bits are set.
	/// </summary>
	public bool HasMediaFlag(uint flag) => Flags.HasFlag((L4Flags) flag);

	/// <inheritdoc />
	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		fields.ForType<L4Media<TSelf, TAttr, TParent>>()
			.Add(nameof(L3Id), r => r.L3Id, (r, v) => r.L3Id = v, DataKeyField.ParentForeignKey)
			.Add(nameof(Start), r => r.Start, (r, v) => r.Start = v)
			.Add("PGLN", r => r.PgLn, (r, v) => r.PgLn = v);
	}

	/// <inheritdoc />
	public override bool CanHaveParent(IRecord parent) => parent is TParent;

	#endregion
	#region Properties

	IL3Media IL4Media.Parent
	{
		get => Parent;
		set => Parent = (TParent) value;
	}

	public override int ParentPrimaryKey
	{
		get => L3Id;
		set => L3Id = value;
	}

	public int L3Id
	{
		get => _l3Id;
		set
		{
			if (!Notifier.SetProperty(ref _l3Id, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public double Start
	{
		get => StartTime.TotalSeconds;
		// Seconds convert directly, so 90.5 becomes 1 minute 30.5 seconds. The StartTime setter
		// notifies both properties.
		set => StartTime = TimeSpan.FromSeconds(value);
	}

	public TimeSpan StartTime
	{
		get => _startTime;
		set
		{
			if (!Notifier.SetProperty(ref _startTime, value, out _))
				return;

			SetDirty();

			OnPropertyChanged(nameof(Start));
			OnPropertyChanged();
		}
	}

	public int PgLn
	{
		get => PageLine.PgLn;
		// Zero maps to PageLine.Empty. Any other value is unpacked by PageLine's constructor.
		set => PageLine = value == 0 ? PageLine.Empty : new PageLine(value);
	}

	public PageLine PageLine
	{
		get => Page == 0 || Line == 0 ? PageLine.Empty : new PageLine(Page, Line);
		set
		{
			// Page is assigned first, so its SetDefaultName briefly uses the old Line. The Line
			// assignment then sets the final name.
			using (BeginNotifySuspensionScope())
			{
				Page = value.Page;
				Line = value.Line;
			}
		}
	}

	public int Page
	{
		get => _page;
		set
		{
			if (!Notifier.SetProperty(ref _page, value, out _))
				return;

			// Keeps the default name in step with the new page before the record is marked dirty.
			SetDefaultName();

			SetDirty();

			// PgLn and PageLine are computed from Page and Line, so both are notified as well.
			OnPropertyChanged(nameof(PgLn));
			OnPropertyChanged(nameof(PageLine));
			OnPropertyChanged();
		}
	}

	public int Line
	{
		get => _line;
		set
		{
			if (!Notifier.SetProperty(ref _line, value, out _))
				return;

			SetDefaultName();

			SetDirty();

			OnPropertyChanged(nameof(PgLn));
			OnPropertyChanged(nameof(PageLine));
			OnPropertyChanged();
		}
	}

	public new L4Flags Flags
	{
		get => (L4Flags) base.Flags;
		// Shares the base integer flag storage and only reinterprets it as L4Flags.
		set => base.Flags = (int) value;
	}

	#endregion
}
