/*
 * Defines the abstract third-level record under an L2 parent, linked by L2Id, which is registered
 * as the parent foreign key and aliased by ParentPrimaryKey. It picks its label from the L3 label
 * field list, checks flags against L3Flags, and exposes the base integer flags as L3Flags.
 */
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class L3Media<TSelf, TAttr, TParent, TChild> : ChildMediaRecord<TSelf, TAttr, TParent, TChild>, IL3Media<TSelf, TParent, TChild>
	where TSelf : L3Media<TSelf, TAttr, TParent, TChild>
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IL2Media, IParentRecord<TParent, TSelf>
	where TChild : class, IL4Media
{
	#region Fields

	private int _l2Id;

	#endregion
	#region Constructors

	protected L3Media(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
	{
	}

	#endregion
	#region Methods

	public override string GetLabel(IMediaLabelSettings? labelSettings = null)
	{
		labelSettings ??= new MediaTreeSettings();

		return MediaRecord.GetLabel(this, labelSettings.L3LabelFields);
	}

	/// <summary>
	/// The raw value is cast to L3Flags, and the check is true only when all of its bits are set.
	/// </summary>
	public bool HasMediaFlag(uint flag) => Flags.HasFlag((L3Flags) flag);

	/// <inheritdoc />
	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		fields.ForType<L3Media<TSelf, TAttr, TParent, TChild>>().Add(nameof(L2Id), r => r.L2Id, (r, v) => r.L2Id = v, DataKeyField.ParentForeignKey);
	}

	#endregion
	#region Properties

	IL2Media IL3Media.Parent
	{
		get => Parent;
		// The cast throws if the value is not a TParent.
		set => Parent = (TParent) value;
	}

	public override int ParentPrimaryKey
	{
		// Alias for L2Id, which is stored as the parent foreign key.
		get => L2Id;
		set => L2Id = value;
	}

	public int L2Id
	{
		get => _l2Id;
		set
		{
			if (!Notifier.SetProperty(ref _l2Id, value, out _))
				return;

			SetDirty();

			OnPropertyChanged();
		}
	}

	public new L3Flags Flags
	{
		get => (L3Flags) base.Flags;
		set => base.Flags = (int) value;
	}

	#endregion
}
