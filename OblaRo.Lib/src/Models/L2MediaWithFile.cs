/*
 * Extends the L2 record with file-location helpers for records whose parent also carries a file.
 * Relative paths and the lookup of an existing file are delegated to MediaRecord, and absolute
 * paths to the data context, each with this record passed in. The methods are virtual so
 * subclasses can redirect them.
 */
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class L2MediaWithFile<TSelf, TAttr, TParent, TChild> : L2Media<TSelf, TAttr, TParent, TChild>, IL2MediaWithFile
	where TSelf : L2MediaWithFile<TSelf, TAttr, TParent, TChild>
	where TAttr : MediaAttributes<TAttr>, new()
	where TParent : class, IL1Media<TParent, TSelf>, IL1MediaWithFile, IRecordWithFile
	where TChild : class, IL3Media
{
	#region Constructors

	protected L2MediaWithFile(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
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
	/// The as cast yields null when the concrete type does not implement IMediaSourceRecord.
	/// </summary>
	public override IMediaSourceRecord MediaSourceRecord => this as IMediaSourceRecord;

	/// <summary>
	/// Resolves the absolute path and queries the file manager on every read, with no caching.
	/// </summary>
	public bool FileExists => DataContext.FileManager.IsFile(GetAbsoluteFilePath());

	/// <summary>
	/// Defaults to true, and subclasses can override it.
	/// </summary>
	public virtual bool OwnsFile => true;

	#endregion
}
