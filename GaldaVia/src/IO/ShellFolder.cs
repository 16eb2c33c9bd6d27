/*
 * Wraps the Windows shell folder COM interface for one filesystem item, creating it lazily on
 * first use of Api. A null, root or desktop item gets the desktop folder directly. Any other item
 * is bound through a ShellFolder for its parent. That parent wrapper is kept and disposed together
 * with this one, so each level up to the root holds one wrapper.
 */
using System.Runtime.InteropServices;
using Win32 = OblaRo.Windows.Win32;

namespace OblaRo.IO;

public class ShellFolder
	: DisposableObject
{
	/// <summary>
	/// Lazy, so a wrapper that is created and disposed without touching Api never makes a COM call.
	/// </summary>
	private readonly Lazy<Win32.IShellFolder> _shell;

	public ShellFolder()
	{
		Item = null;
		_shell = new Lazy<Win32.IShellFolder>(CreateApi);
	}
	public ShellFolder(WindowsFilesystemItem item)
	{
		Item = item;
		_shell = new Lazy<Win32.IShellFolder>(CreateApi);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		// Clean-up only managed resources
		if (disposing)
		{
			// No need to create lazy ops just to release it.
			var shell = _shell.IsValueCreated ? _shell.Value : null;
			// The interface is released only if it was actually created.
			if (shell is not null)
				Marshal.ReleaseComObject(shell);

			ParentShell?.Dispose();
		}
	}

	private Win32.IShellFolder CreateApi()
	{
		// The desktop is the top of the shell namespace, so it is obtained directly instead of
		// through a parent.
		if (Item is null || Item.IsRoot || WindowsFilesystemItem.IsSpecialFolder(Win32.Constants.CSIDL.DESKTOP, Item.IdList))
		{
			Win32.IShellFolder ppshf = null;
			var result = Win32.Shell32.SHGetDesktopFolder(ref ppshf);
			if (result != 0)
				Marshal.ThrowExceptionForHR(result);
			return ppshf;
		}

		// The cast requires the parent to be a WindowsFilesystemItem, and the guard throws if no
		// parent could be found.
		var parent = (WindowsFilesystemItem)(Item.Parent ?? Item.FindParent());
		Guard.IsNotNull(parent, nameof(parent));

		// Finds the item's identifier relative to its parent, which BindToObject needs. A zero
		// result means the item is not a child of that parent.
		var localPIdl = Win32.Shell32.ILFindChild(parent.IdList, Item.IdList);
		if (localPIdl == IntPtr.Zero)
		{
			Log.Warning($"Failed to get {nameof(Win32.IShellFolder)} interface for item: {this}", LogAspect.IO_Filesystem);
			throw new Exception();
		}

		// Building the parent wrapper this way recurses upward until a root parent gets the
		// desktop wrapper.
		ParentShell = parent.IsRoot
			? new ShellFolder()
			: new ShellFolder(parent);

		Win32.IShellFolder ppv = null;

		// The parent folder binds the child identifier to a new folder interface, and a failing
		// HRESULT becomes an exception.
		var hr = ParentShell.Shell.BindToObject(localPIdl, IntPtr.Zero, ref Win32.Constants.IID_IShellFolder, ref ppv);
		if (hr != 0)
			Marshal.ThrowExceptionForHR(hr);

		return ppv;
	}

	private WindowsFilesystemItem Item { get; }

	private Win32.IShellFolder Shell => _shell.Value;
	private ShellFolder ParentShell { get; set; }

	public Win32.IShellFolder Api => Shell;
}
