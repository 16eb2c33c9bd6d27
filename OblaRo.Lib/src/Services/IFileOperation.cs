using System;
using OblaRo.IO;

namespace OblaRo.Services;

/// <summary>
/// Provides a means to dispose and mark 
/// </summary>
public interface IFileOperation : IDisposable 
{

#region - Properties - 

	/// <summary>
	/// The file this operation covers. Disposing the operation ends it.
	/// </summary>
	IFile File { get; }
	
#endregion

}
