/*
 * Base for files that are edited and then saved. An edit runs inside a file operation whose end
 * raises Changed. Saving swaps a working copy into place through a hidden side path in the same
 * folder.
 */
using OblaRo.IO;
using OblaRo.Services;
using System;
using System.IO;

namespace OblaRo.IO
{
	public abstract class EditableFile : FileBase
	{
		private const string DeletingFilePrefix = ".";
		private const string DeletingFileSuffix = ".deleted";



		#region Events

		/// <summary>
		/// Occurs when an edit of the file has ended.
		/// </summary>
		public event EventHandler Changed;

		#endregion

		#region Impl. IFile

		protected EditableFile(string path, IFileManager fileManager) : base(path, fileManager)
		{
			var ext = System.IO.Path.GetExtension(path);
			var filename = System.IO.Path.GetFileNameWithoutExtension(path);
			var folderPath = System.IO.Path.GetDirectoryName(path);

			Guard.IsNotNull(filename, nameof(filename));
			Guard.IsNotNull(folderPath, nameof(folderPath));

			// Example: path /docs/notes.txt gives /docs/.notes.deleted.txt.
			var tempName = DeletingFilePrefix + filename + DeletingFileSuffix + ext;
			this.DeletingPath = System.IO.Path.Combine(folderPath, tempName);
		}

		#endregion

		#region Methods

		protected IFileOperation BeginEdit()
		{
			// The callback given to the file manager calls OnEndEdit, so overrides must call base
			// to keep Changed raised.
			return FileManager.BeginFileOperation(this, f =>
			{
				OnEndEdit();
			});
		}

		protected virtual void OnEndEdit()
		{
			this.Notifier.RaiseEvent(this.Changed);
		}

		#endregion

		#region File Handling

		protected void MoveAndSave(string workingFilePath)
		{
			// Order matters: the current file moves aside first, the working file takes its path,
			// and the old copy is deleted last. File.Move throws if its destination already
			// exists.
			File.Move(Path, DeletingPath);
			File.Move(workingFilePath, Path);
			File.Delete(DeletingPath);
		}

		protected string DeletingPath { get; }

		#endregion
	}
}
