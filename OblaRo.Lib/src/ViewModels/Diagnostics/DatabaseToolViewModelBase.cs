using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer.Bytes;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines the base class for database tool view-models.</summary>
	public abstract class DatabaseToolViewModelBase : ViewModelBase, IDatabaseToolViewModel
	{
		#region Fields
		string?			_databasePath;
		bool			_databaseExists;
		bool			_isWorking;
		string?			_status;
		string?			_messageLog;
		string?			_lastMessage;
		float			_percentComplete;
		#endregion

		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="DatabaseToolViewModelBase" /> class.</summary>
		/// <param name="dataContext">The <see cref="IDataContext" />.</param>
		/// <param name="viewModelContext">The view-model context.</param>
		protected DatabaseToolViewModelBase(IDataContext dataContext, IViewModelContext viewModelContext) : base(viewModelContext)
		{
			DataContext = dataContext;
		}
		#endregion

		#region Methods

		/// <summary>Browses for a database file.</summary>
		/// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
		public async Task BrowseForDatabase()
		{
			// DatabasePath is taken as a start point only; if it is null or not an existing file,
			// the current case's database path is used instead, when a case hold can be taken.
			string dir = DatabasePath!;
			if (!OblaRoContext.FileManager.IsFile(dir))
			{
				if (ViewModelContext.Case.TryHold(out var caseHold) )
				{
					using (caseHold)
					{
						dir = caseHold.CasePaths.Database;
					}
				}
			}
			// The dialog opens in the folder that holds the chosen file, not at the file itself.
			dir = Path.GetDirectoryName(dir);
			string caption = "Choose Database File";
			var filter = new FileFilter("OblaRo Database Files", "sqlite");
			var r = await NavigationService.ShowOpenFileDialog(filter, dir, caption);
			if (!r.Result)
				return;
			// Only the first selected path is used.
			dir = r.Paths[0];
			DatabasePath = dir;
		}

		/// <summary>Performs on the specified database in an asynchronous operation.</summary>
		/// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
		/// <param name="db">The database.</param>
		/// <param name="func">The function to execute.</param>
		protected async Task<TResult> DoWithDatabase<TResult>(ICaseDatabase db, Func<ICaseDatabase, IExecutionStatus, TResult> func)
		{
			using (var token = DataContext.UtilityOp.CreateToken())
			{
				try
				{
					// The token is published so OnViewDisappearing can cancel a running operation
					// when the tool closes.
					this.DoWithDatabaseToken = token;
					return await token.Run(t => func(db, t));
				}
				finally
				{
					// It is cleared only if no later call has replaced it, so a newer operation's
					// token is never dropped by an older one finishing.
					if (this.DoWithDatabaseToken == token)
						this.DoWithDatabaseToken = null;
				}
			}
		}

		/// <summary>Performs on the specified database in an asynchronous operation.</summary>
		/// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
		/// <param name="db">The database.</param>
		/// <param name="action">The action to execute.</param>
		protected async Task DoWithDatabase(ICaseDatabase db, Action<ICaseDatabase, IExecutionStatus> action)
		{
			using (var token = DataContext.UtilityOp.CreateToken())
			{
				try
				{
					this.DoWithDatabaseToken = token;
					await token.Run(t => action(db, t));
				}
				finally
				{
					if (this.DoWithDatabaseToken == token)
						this.DoWithDatabaseToken = null;
				}
			}
		}

		/// <summary>Tries to the get case database information.</summary>
		/// <param name="path">The path.</param>
		/// <param name="info">The info.</param>
		/// <param name="db">The database from which to get the info.</param>
		/// <returns><c>true</c> if successful or <c>false</c> if not.</returns>
		protected bool TryGetDatabaseInfo(string? path, out FileDatabaseInfo? info, out ICaseDatabase? db)
		{
			info = null;
			db = null;
			if (string.IsNullOrEmpty(path))
				return false;
			// The path is normalised before the existence check, so the check and the database
			// open see the same path.
			path = OblaRoContext.FileManager.PreparePath(path);
			if (!OblaRoContext.FileManager.IsFile(path))
				return false;
			try
			{
				// A cloned copy of the settings is handed to the database, so shared application
				// settings are not passed in directly.
				var dbSettings = AppSettings.Database.Clone(true);
				db = DataContext.GetCaseDatabase(path, dbSettings);
				var fileInfo = new FileInfo(db.Path);
				info = new FileDatabaseInfo()
				{
					Path = db.Path,
					CreatedDate = fileInfo.CreationTime,
					ModifiedDate = fileInfo.LastWriteTime,
					Size = ByteSize.FromBytes(fileInfo.Length),
				};
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Gets the case database.</summary>
		/// <returns>The database.</returns>
		protected ICaseDatabase GetCaseDatabase()
		{
			// Throws when no path has been chosen.
			return DataContext.GetCaseDatabase(DatabasePath ?? throw new InvalidOperationException(), AppSettings.Database.Clone(true));
		}

		/// <summary>Adds the message to the log.</summary>
		/// <param name="message">The message.</param>
		protected void AddMessageToLog(string message)
		{
			LastMessage = message;
			// Each message ends with a newline, so the log grows one line per message.
			MessageLog = MessageLog + message + Str.Nl;
		}

		/// <summary>Resets the status.</summary>
		protected virtual void ResetStatus()
		{
			Status = "Idle";
			MessageLog = string.Empty;
			LastMessage = string.Empty;
			PercentComplete = 0;
		}
		#endregion
	
		#region Base Class Overrides
		/// <summary>Called when the view has appeared.</summary>
		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			// While an operation is running, the path and status are left alone so reopening the
			// view does not wipe its progress.
			if (!IsWorking)
			{
				string? path = null;
				if ( ViewModelContext.Case.TryHold(out var caseHold) )
				{
					using ( caseHold )
					{
						path = caseHold.CasePaths.Database;
					}
				}
                DatabasePath = path;
				ResetStatus();
			}
		}

		/// <summary>Called when the view is about to disappear.</summary>
		protected override void OnViewDisappearing()
		{
			// Only an active token is cancelled; the reference is dropped either way so the next
			// operation starts clean.
			if (DoWithDatabaseToken?.IsActive ?? false)
			{
				Status = "Cancelling...";
				AddMessageToLog("Cancelling because tool was closed...");
				DoWithDatabaseToken?.TryCancel();
			}
			DoWithDatabaseToken = null;
			base.OnViewDisappearing();
		}
		#endregion
		
		#region Properties
		/// <summary>Gets the token used to perform a method on the database.</summary>
		protected ExecutionToken? DoWithDatabaseToken { get; private set; }
		
		/// <summary>Gets the <see cref="IDataContext" />.</summary>
		protected IDataContext DataContext { get; }

		/// <summary>Gets or sets a value indicating whether this is visible.</summary>
		public new bool IsVisible
		{
			get => base.IsVisible;
			set => base.IsVisible = value;
		}

		/// <summary>Gets a value indicating whether a repair operation is in progress.</summary>
		public bool IsWorking
		{
			get => _isWorking;
			protected set => Notifier.SetProperty(ref _isWorking, value);
		}

		/// <summary>Gets the current status message.</summary>
		public string? Status
		{
			get => _status;
			protected set => Notifier.SetProperty(ref _status, value);
		}

		/// <summary>Gets the percent complete of this instance.</summary>
		public float PercentComplete
		{
			get => _percentComplete;
			protected set => Notifier.SetProperty(ref _percentComplete, value);
		}

		/// <summary>Gets the current messages.</summary>
		public string? MessageLog
		{
			get => _messageLog;
			protected set => Notifier.SetProperty(ref _messageLog, value);
		}

		/// <summary>Gets the last message to the log.</summary>
		public string? LastMessage
		{
			get => _lastMessage;
			protected set => Notifier.SetProperty(ref _lastMessage, value);
		}

		/// <summary>Gets or sets the database path.</summary>
		public string? DatabasePath
        {
			get => _databasePath;
            set
            {
	            if(Notifier.SetProperty(ref _databasePath, value))
	            {
		            // Existence is checked once when the path changes; a file created or deleted
		            // later is not reflected until the path changes again.
		            DatabaseExists = value != null && File.Exists(value);
		            // Changing the path clears the log and progress, since they belong to the
		            // previous database.
		            ResetStatus();
		            OnPropertyChanged(nameof(DatabasePath));
	            }
            }
        }

		/// <summary>Gets a value indicating whether the current file or folder from which to get database info exists.</summary>
		public bool DatabaseExists
		{
			get => _databaseExists;
			protected set
			{
				if (Notifier.SetProperty(ref _databaseExists, value))
				{
					OnPropertyChanged(nameof(DatabaseExists));
				}
			}
		}
		#endregion
	}
}
