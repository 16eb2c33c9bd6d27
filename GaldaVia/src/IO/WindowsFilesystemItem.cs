/*
 * Represents a Windows shell item identified by an absolute item ID list (PIDL), which the
 * instance owns and frees when disposed or finalized. Both constructors set the ID list, resolve
 * the parent, then call LoadShellInfo. LoadShellInfo fills the name, path, type, sort class, dates
 * and system icon index. Children are loaded by enumerating a ShellFolder for the item and
 * building one child per returned ID. Equality and special-folder checks compare ID lists through
 * the desktop folder. Icons are built once per icon index and shared through a static cache.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Threading;
using Win32 = OblaRo.Windows.Win32;

namespace OblaRo.IO;

[ServiceRegistration(
	ServiceInstanceScope.SingleContainerScope,
	typeof(IWpfFilesystemItem),
	typeof(IFilesystemItem)
	)]
public class WindowsFilesystemItem : FilesystemItem<WindowsFilesystemItem>, IWpfFilesystemItem
{
	private WindowsFilesystemItem _parent;

	public WindowsFilesystemItem(string path, IFileManager fileManager)
		: base(fileManager)
	{
		// The path is normalized before the shell parses it into an absolute ID list owned by this
		// item.
		path = fileManager.PreparePath(path, PathPrepareFlags.None);

		nint absolutePIdl = default;
		Win32.Constants.SFGAO attributes = default;
		var result = Win32.Shell32.SHParseDisplayName(
			path, 
			IntPtr.Zero, 
			ref absolutePIdl, 
			Win32.Constants.SFGAO.None, 
			ref attributes
			);

		if (result != 0)
			Marshal.ThrowExceptionForHR(result);

		IsRoot = false;
		IdList = absolutePIdl;
		// Parent must be set before LoadShellInfo, which reads the parent's path and checks
		// whether the parent is the network folder.
		Parent = FindParent();

		LoadShellInfo();
	}
	/// <summary>
	/// Takes ownership of the given absolute ID list. Children pass themselves as parent, which
	/// skips the parent lookup.
	/// </summary>
	private WindowsFilesystemItem(IntPtr absolutePIdl, IFileManager fileManager, WindowsFilesystemItem parent = null, bool isRoot = false)
		: base(fileManager)
	{
		IsRoot = isRoot;
		IdList = absolutePIdl;
		Parent = parent ?? FindParent();

		LoadShellInfo();
	}

	~WindowsFilesystemItem()
	{
		Dispose(false);
	}

	#region Lifetime Management

	private bool _isDisposed;
	/// <summary>
	/// The flag keeps the ID list from being freed twice when both Dispose and the finalizer run.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (_isDisposed)
			return;

		var pIdl = IdList;
		if (pIdl != IntPtr.Zero)
			FreeId(ref pIdl);

		_isDisposed = true;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion

	public override string ToString()
	{
		var path = Path;
		return this.ToDiagnostic((string.IsNullOrWhiteSpace(path) ? DisplayName : path));
	}

	/// <summary>
	/// ILClone gives the copy its own ID list, so each item frees only its own.
	/// </summary>
	public override IFilesystemItem Clone(bool deepCopy = false) =>
		new WindowsFilesystemItem(Win32.Shell32.ILClone(IdList), FileManager);

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (other is not WindowsFilesystemItem otherItem)
			return false;

		// The shell compares the two lists, so equivalent items with different ID bytes still
		// count as equal.
		return AreIDsEqual(IdList, otherItem.IdList);
	}

	public override void ClearChildren()
	{
		// Suspends notifications while children are cleared and the forced subfolder flag is
		// restored, so listeners see one combined change.
		using var notificationSuspension = BeginNotifySuspensionScopeLocked();

		base.ClearChildren();

		// Preserve the "has children" property that we know about.
		if (_forceHasSubfolder)
			HasSubfolder = true;
	}

	/// <summary>
	/// Returns null for the root and reuses a known parent. Otherwise it trims the last ID from a
	/// copy of the list. When nothing can be trimmed and the copy is the desktop, a desktop item is
	/// returned instead.
	/// </summary>
	public override IFilesystemItem FindParent()
	{
		if (IsRoot)
			return null;

		// May've been provided at construction, so no need to figure it out.
		if (Parent is WindowsFilesystemItem knownParent)
			return knownParent;

		// Make a copy, and take its parent.
		var parent = Win32.Shell32.ILClone(IdList);
		if (!Win32.Shell32.ILRemoveLastID(parent))
		{
			if (IsSpecialFolder(Win32.Constants.CSIDL.DESKTOP, parent))
			{
				FreeId(ref parent);
				return CreateDesktop(FileManager);
			}

			Log.Warning($"Failed to get parent ID List for item: {DisplayName}", LogAspect.IO_Filesystem);
			return null;
		}

		// The new parent item takes ownership of the trimmed copy.
		return new WindowsFilesystemItem(parent, FileManager);
	}

	#region Child Loading

	/// <summary>
	/// Returns <see langword="true"/> if this item is one we actually care about.
	/// </summary>
	private bool IsIncluded(bool includeFolders, bool includeFiles) =>
		IsValid && ((includeFolders && IsFolder) || (includeFiles && IsFile));

	/// <summary>
	/// Enumerates the shell folder's contents into a new child list. Each entry becomes a child
	/// item and is kept only if IsValid and of a requested kind. Progress is advanced per entry.
	/// The loop stops at the end of the list or on cancellation.
	/// </summary>
	protected override Task LoadContentsInternal(bool includeFolders, bool includeFiles, IExecutionStatus status)
	{
		nint itemPIDL = default;
		int fetched = default;

		if (!IsFolder)
			return Task.CompletedTask;

		// With only includeFolders set the filter is FOLDERS; with both it is FOLDERS and
		// NONFOLDERS.
		Win32.Constants.ShContF filter = Win32.Constants.ShContF.None;
		if (includeFolders) filter |= Win32.Constants.ShContF.FOLDERS;
		if (includeFiles) filter |= Win32.Constants.ShContF.NONFOLDERS;

		var list = new List<IFilesystemItem>();

		using (var shell = new ShellFolder(this))
		{
			Marshal.ThrowExceptionForHR((int)shell.Api.EnumObjects(IntPtr.Zero, filter, out Win32.IEnumIDList objEnum));

			if (objEnum is null)
				return Task.CompletedTask;

			// Each entry adds its share of progress, for example 0.025 for a folder with 40
			// entries. If counting fails, the share stays 0 and progress is left untouched.
			float percent = 0;
			var path = Path;
			if (path is not null && FileManager.IsFolder(path))
			{
				try
				{
					var fileCount = Directory.EnumerateFileSystemEntries(path)
						.Count();
					percent = 1.0f / fileCount;
				}
				catch
				{
				}
			}

			do
			{
				// Each item is fetched one at a time; a failing fetch ends the load with its error,
				// while a failing item is skipped by the empty catch and enumeration continues.
				Marshal.ThrowExceptionForHR(objEnum.Next(1, ref itemPIDL, ref fetched));

				try
				{
					// S_FALSE indicates that we've hit the end of the list, even if our HR check above indicated success.
					if (fetched != 1 || itemPIDL == IntPtr.Zero)
						break;

					// ILCombine creates a new absolute ID list owned by the child, with this item
					// set as its parent.
					var item = new WindowsFilesystemItem(Win32.Shell32.ILCombine(IdList, itemPIDL), FileManager, parent: this);
					if (item.IsIncluded(includeFolders, includeFiles))
						list.Add(item);

					// The relative ID from Next is freed once the absolute one has been built from
					// it.
					FreeId(ref itemPIDL);
				}
				catch (Exception)
				{
				}

				if (percent > 0)
					status.PercentComplete += percent;
			}
			while (!status.CancellationToken.IsCancellationRequested);

			Marshal.ReleaseComObject(objEnum);
		}

		// If there are already children, or if we found some, update them.
		if (list.Count > 0 || _children.IsValueCreated)
			Children.SetItems(new ReadOnlyArray<IFilesystemItem>(list));

		// If we've forcibly marked ourselves as having a subfolder, or we found subfolders, then update ourselves.
		HasSubfolder = _forceHasSubfolder || list.Any(c => c.IsFolder);
		HasChildren = list.Count > 0;

		return Task.CompletedTask;
	}

	#endregion

	private void LoadShellInfo()
	{
		// SHGetFileInfo fills in the display name, type name and system icon index in a single
		// call.
		var uFlags = Win32.Constants.SHGFI.DISPLAYNAME // Get name.
			| Win32.Constants.SHGFI.SMALLICON // Use the small icon.
			| Win32.Constants.SHGFI.TYPENAME // Get type as a name.
			| Win32.Constants.SHGFI.PIDL // Use the item's IDL.
			| Win32.Constants.SHGFI.SYSICONINDEX; // Get the index into the system image list. 

		int fileInfoSize = Marshal.SizeOf(typeof(Win32.Constants.SHFILEINFO));
		Win32.Constants.SHFILEINFO fileInfo = default;

		Win32.Shell32.SHGetFileInfo(
			IdList,
			Win32.Constants.FILE_ATTRIBUTE.None,
			ref fileInfo,
			fileInfoSize,
			uFlags
			);

		DisplayName = fileInfo.szDisplayName;
		var sb = new StringBuilder(260);
		// Virtual shell items have no filesystem path, so the 260-character buffer comes back
		// empty.
		Win32.Shell32.SHGetPathFromIDList(IdList, sb);
		var path = sb.ToString();

		// The fallback joins the parent's path with the display name and keeps it only if that
		// names an existing file.
		if(string.IsNullOrEmpty(path))
		{
			var parentPath = (Parent as IHasPath)?.Path;
			if(!string.IsNullOrEmpty(parentPath))
			{
				path = System.IO.Path.Combine(parentPath, DisplayName);
				if (!FileManager.IsFile(path))
					path = string.Empty;
			}
		}

		var pathStr = FileManager.PreparePath(path, PathPrepareFlags.None);

		bool isFile = false;
		bool isFolder = false;

		try
		{
			// If the path is rejected with an ArgumentException, the item is treated as neither a
			// file nor a folder.
			isFile = FileManager.IsFile(path);
			isFolder = FileManager.IsFolder(path);
		}
		catch (ArgumentException)
		{
		}

		// Any item without a path is handled like a root: it is marked as existing, treated as a
		// folder and forced to report subfolders.
		var isRoot =
			string.IsNullOrEmpty(path)
			|| IsRoot
			;

		_forceHasSubfolder = isRoot;

		Path = path;
		// Sort classes order the items: 100 for This PC, 200 for other roots, 1000 by default,
		// 1100 for folders, 1200 for files, 1300 for drives and 1400 for network hosts.
		SortClass = 1000;
		Exists = isRoot || isFile || isFolder;

		if (isFile)
		{
			Type = FilesystemItemType.File;
			SortClass = 1200;
		}
		else if (isRoot || isFolder)
		{
			Type = FilesystemItemType.Folder;
			SortClass = 1100;
		}

		try
		{
			// Folders the user may not read keep their previous HasSubfolder value.
			HasSubfolder = isRoot || (isFolder && Directory.EnumerateDirectories(pathStr).Any());
		}
		catch (UnauthorizedAccessException)
		{
		}

		// File or directory-specific properties.
		var fileInfoCache = isFile ? new FileInfo(pathStr) : null;
		var dirInfoCache = isFolder ? new DirectoryInfo(pathStr) : null;

		ByteLength = fileInfoCache?.Length ?? 0L;
		_iconIndex = fileInfo.iIcon;

		if (fileInfoCache is not null)
		{
			CreatedDate = fileInfoCache.CreationTime;
			ModifiedDate = fileInfoCache.LastWriteTime;
		}
		else if (dirInfoCache is not null)
		{
			CreatedDate = dirInfoCache.CreationTime;
			ModifiedDate = dirInfoCache.LastWriteTime;
		}

		// Check for drive lettter or network paths.
		var parent = Parent as WindowsFilesystemItem;
		// For example, a path of C:\ trims to C:, which is two characters with a colon second, so
		// it is ranked as a drive.
		var sanitizedPath = Path?.Trim('\\', '/');
		if (sanitizedPath?.Length == 2 && sanitizedPath[1] == ':')
		{
			Type = FilesystemItemType.Folder;
			SortClass = 1300;
		}
		else if (IsRoot || isRoot)
		{
			// The display name is compared as a literal string.
			if (DisplayName == "This PC")
				SortClass = 100;
			else
				SortClass = 200;
		}
		else if (parent?.IsSpecialFolder(Win32.Constants.CSIDL.NETWORK) == true)
		{
			Type = FilesystemItemType.Folder;
			// Items directly under the network folder get a UNC-style path built from their
			// display name.
			Path = $@"\\{DisplayName}";
			SortClass = 1400;
		}

		TypeDescription = fileInfo.szTypeName;
	}

	private bool IsSpecialFolder(Win32.Constants.CSIDL csIdl) =>
		IsSpecialFolder(csIdl, IdList);

	/// <summary>
	/// Looks up the icon in the system image list by the stored index. The bitmap is frozen, so it
	/// can be used from other threads.
	/// </summary>
	private BitmapSource CreateIcon()
	{
		var icon = ShellImageList.GetIcon(_iconIndex, large: true);
		if (icon is null)
			return null;

		var source = Imaging.CreateBitmapSourceFromHIcon(
			icon.Handle,
			Int32Rect.Empty,
			BitmapSizeOptions.FromEmptyOptions());

		source.Freeze();

		return source;
	}

	#region Static Utilities

	/// <summary>
	/// Fetches the special folder's ID list, compares it with the given one through the desktop
	/// folder, then frees the fetched list.
	/// </summary>
	public static bool IsSpecialFolder(Win32.Constants.CSIDL csIdl, IntPtr pIdl)
	{
		nint ppIdl = IntPtr.Zero;
		Win32.Shell32.SHGetSpecialFolderLocation(IntPtr.Zero, csIdl, ref ppIdl);

		var result = AreIDsEqual(pIdl, ppIdl);

		FreeId(ref ppIdl);

		return result;
	}

	public static WindowsFilesystemItem CreateDesktop(IFileManager fileManager)
	{
		IntPtr pIdl = IntPtr.Zero;
		var hr = Win32.Shell32.SHGetSpecialFolderLocation(IntPtr.Zero, Win32.Constants.CSIDL.DESKTOP, ref pIdl);

		if (hr != 0)
			Marshal.ThrowExceptionForHR(hr);

		return new WindowsFilesystemItem(pIdl, fileManager, isRoot: true);
	}

	/// <summary>
	/// Zeroes the caller's variable after freeing, so a second call on it does nothing.
	/// </summary>
	private static void FreeId(ref IntPtr pIdl)
	{
		var pIdlValue = pIdl;
		if (!pIdlValue.Equals(IntPtr.Zero))
			Marshal.FreeCoTaskMem(pIdlValue);

		pIdl = IntPtr.Zero;
	}

	private static bool AreIDsEqual(IntPtr absolutePIdlX, IntPtr absolutePIdlY)
	{
		using var DesktopShell = new ShellFolder();
		// A temporary desktop folder is created for each comparison, and a CompareIDs result of 0
		// means equal.
		return DesktopShell.Api.CompareIDs(IntPtr.Zero, absolutePIdlX, absolutePIdlY) == 0;
	}
	private bool IsValid
	{
		get
		{
			// Items with system icon index 32 or 21, a blank name, or a name starting with a dot
			// are left out of child lists.
			if (_iconIndex.EqualsAny(32, 21))
				return false;

			string name = DisplayName;

			return !string.IsNullOrWhiteSpace(name) && !name.StartsWith(".");
		}
	}

	public bool IsRoot { get; }

	public IntPtr IdList { get; }

	#endregion

	#region IParent<IFilesystemItem>

	public sealed override IFilesystemItem Parent
	{
		get => _parent;
		set => Notifier.SetProperty(ref _parent, (WindowsFilesystemItem)value);
	}

	#endregion

	#region IWpfFilesystemItem

	private static readonly ConcurrentDictionary<int, BitmapSource> _iconCache = new();
	private BitmapSource _iconImageSource;
	private int _iconIndex;
	/// <summary>
	/// Uses a per-instance reference first, then the static cache keyed by icon index, so items
	/// sharing an index share one bitmap.
	/// </summary>
	public BitmapSource Icon
	{
		get
		{
			// If we've already got a locally-cached result, use that.
			var result = _iconImageSource;
			if (result is not null)
				return result;

			// Staticly cached icons are shared among all instances.
			result = _iconCache.GetOrAdd(_iconIndex, _ => CreateIcon());

			// Hold a copy so we're not always going through the static lock.
			_iconImageSource = result;

			return result;
		}
	}

	#endregion

	// Flags the root item to have a subfolder for lazy-loading UI purposes.
	private bool _forceHasSubfolder;
}
