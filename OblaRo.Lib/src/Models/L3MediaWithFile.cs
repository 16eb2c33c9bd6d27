/*
 * Gives L3 records the same file-location helpers as the L2 file variant. Absolute paths come from
 * the data context, while relative paths and the existing-file lookup come from MediaRecord. The
 * parent type must itself be a record with a file.
 */
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class L3MediaWithFile<TSelf, TAttr, TParent, TChild> : L3Media<TSelf, TAttr, TParent, TChild>, IMediaRecordWithFile
	where TSelf : L3MediaWithFile<TSelf, TAttr, TParent, TChild>
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IL2Media, IParentRecord<TParent, TSelf>, IRecordWithFile
	where TChild : class, IL4Media
{
	#region Constructors

	protected L3MediaWithFile(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
	{
	}

	#endregion
	#region Methods

	public virtual bool TryFindExistingMediaPath(out string? absolutePath) => MediaRecord.TryFindExistingMediaPath(this, out absolutePath);

	public virtual string? GetAbsoluteFolderPath() => DataContext.GetAbsoluteFolderPath(this);

	public virtual string? GetAbsoluteFilePath() => DataContext.GetAbsoluteFilePath(this);

	public virtual string GetRelativeFolderPath() => MediaRecord.GetRelativeFolderPath(this);

	public virtual string GetRelativeFilePath() => MediaRecord.GetRelativeFilePath(this);

	#endregion
	#region Properties

	/// <summary>
	/// Resolves the absolute file path and asks the file manager on every read.
	/// </summary>
	public bool FileExists => DataContext.FileManager.IsFile(GetAbsoluteFilePath());

	/// <summary>
	/// Defaults to true, and subclasses can override it.
	/// </summary>
	public virtual bool OwnsFile => true;

	#endregion
}
