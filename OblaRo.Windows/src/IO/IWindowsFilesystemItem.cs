using System.Windows.Media;

using OblaRo.IO;

namespace OblaRo.Windows.IO
{
	/// <summary>
	/// Interface for elements of a filesystem - that is, for a folder or file.
	/// </summary>
	public interface IWindowsFilesystemItem : IFilesystemItem
	{
		/// <summary>Icon associated with the <see cref="IFilesystemItem"/>.</summary>
		ImageSource Icon { get; }
	}
}
