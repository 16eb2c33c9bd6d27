using System.Linq;
using Humanizer;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// Provides a view model for the "Split Designation List" command.
	/// </summary>
	[OblaRo.Services.ServiceRegistrationAttribute( Autofac.ServiceInstanceScope.InstancePerDependency, typeof( OblaRo.ViewModels.Designations.IRemoveOverlappingDesignationsViewModel ) )]
	public class RemoveOverlappingDesignationsViewModel : OblaRo.ViewModels.DialogViewModelBase, OblaRo.ViewModels.Designations.IRemoveOverlappingDesignationsViewModel
	{
		/// <summary>
		/// Backing field for the <see cref="MediaId"/> property.
		/// </summary>
		private string _mediaId;

		/// <summary>
		/// Backing field for the <see cref="IdPreview"/> property.
		/// </summary>
		private string _idPreview;

		/// <summary>
		/// Backing field for the <see cref="Error"/> property.
		/// </summary>
		private string _error;

		/// <summary>
		/// Backing field for the <see cref="Message"/> property.
		/// </summary>
		private string _message;

		/// <summary>
		/// Backing field for the <see cref="SelectedNameFormatText"/> property.
		/// </summary>
		private string _selectedNameFormatText;

		/// <summary>
		/// Gets a sequence of all possible split name formats.
		/// </summary>
		public OblaRo.Collections.Options<string> NameFormats { get; } = new OblaRo.Collections.Options<string>();

		/// <summary>
		/// Gets a sequence of all possible split methods.
		/// </summary>
		public OblaRo.Collections.Options<OblaRo.Settings.DepoRunSplitMethod> SplitMethods { get; } = new OblaRo.Collections.Options<OblaRo.Settings.DepoRunSplitMethod>();

		/// <summary>
		/// Backing field for the <see cref="SelectedNameFormat"/> property.
		/// </summary>
		private Methodical.Option<string> _selectedNameFormat;

		/// <summary>
		/// Backing field for the <see cref="SelectedSplitMethod"/> property.
		/// </summary>
		private Methodical.Option<OblaRo.Settings.DepoRunSplitMethod> _selectedSplitMethod;

		/// <summary>
		/// Backing field for the <see cref="IsValid"/> property.
		/// </summary>
		private bool _isValid;

		/// <summary>
		/// Initializes a new instance of the <see cref="RemoveOverlappingDesignationsViewModel"/> type.
		/// </summary>
		/// <param name="designationsContext">The service that provides context for designation lists.</param>
		/// <param name="viewModelContext">An <see cref="OblaRo.Services.IViewModelContext"/> value that contains additional references from the UI that are required to construct the view model.</param>
		public RemoveOverlappingDesignationsViewModel( OblaRo.Services.IDesignationsContext designationsContext, OblaRo.Services.IViewModelContext viewModelContext )
		:
			base( viewModelContext )
		{
			this.DisplayName = "Split Designation List";
			this.YesCaption = "Save Changes";

			this.DesignationsContext = designationsContext;

			// Both option lists are filled later in LoadSettings, when the view appears, rather
			// than in the constructor.
			this.SetViewSynchronizationEnabled( this.NameFormats, true );
			this.SetViewSynchronizationEnabled( this.SplitMethods, true );
		}

		/// <summary>
		/// Performs final validation of the yes result command.
		/// </summary>
		/// <returns>A task whose result is <b>true</b> if the command should continue; or <b>false</b> to cancel the pending operation.</returns>
		protected override async global::System.Threading.Tasks.Task<bool> ValidateYesResult()
		{
			if( await base.ValidateYesResult() == false )
				return false;

			// The throttled run may be pending or out of date, so validation runs directly here
			// before the dialog is accepted.
			await Validate();

			if( this.HasError )
				return false;

			return true;
		}

		/// <summary>
		/// Performs logic upon completion of the user action.
		/// </summary>
		protected override async global::System.Threading.Tasks.Task OnYesResult()
		{
			// persist view properties back into settings
			this.SaveSettings();

			await base.OnYesResult();
		}

		/// <summary>
		/// Performs logic upon the view being appeared.
		/// </summary>
		protected override void OnViewAppearing()
		{
			base.OnViewAppearing();

			// push settings into view properties
			this.LoadSettings();
		}

		/// <summary>
		/// Loads the settings and applies them to view properties.
		/// </summary>
		private void LoadSettings()
		{
			var settings = this.DesignationsContext.Settings;
			var types = OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray( Methodical.Option.Create( "Separate all designations", OblaRo.Settings.DepoRunSplitMethod.SplitAll ), Methodical.Option.Create( "Separate on auto-advance setting", OblaRo.Settings.DepoRunSplitMethod.SplitOnAutoAdvance ) );
			_ = this.SplitMethods.SetItems( types );
			// If the stored split method matches neither option, the first option is used, so the
			// selection is never null after loading.
			this.SelectedSplitMethod = types.FirstOrDefault( m => m.Value == settings.DepoRunSplitMethod ) ?? types[0];

			var nameFormats = settings.DepoRunSplitNameFormats.ToList();
			var selectedFormat = nameFormats.FirstOrDefault( f => string.Equals( f.Value, settings.DepoRunSplitNameFormat, global::System.StringComparison.OrdinalIgnoreCase ) );

			// A stored name format that is missing from the known formats is still shown. It is
			// added as an extra option so the selection can point at it.
			if( selectedFormat == null )
			{
				selectedFormat = Methodical.Option.Create( settings.DepoRunSplitNameFormat );
				nameFormats.Add( selectedFormat );
			}

			// The selection is set before the item list is replaced.
			this.SelectedNameFormat = selectedFormat;
			// The items are replaced with the list that may now hold the added stored format.
			_ = this.NameFormats.SetItems( OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray( nameFormats ) );
		}

		/// <summary>
		/// Saves the settings from view properties.
		/// </summary>
		private void SaveSettings()
		{
			var settings = this.DesignationsContext.Settings;
			// With no split method selected, the stored setting is left unchanged.
			settings.DepoRunSplitMethod = this.SelectedSplitMethod?.Value ?? settings.DepoRunSplitMethod;
			// Text typed into the format box takes priority over the selected option. If neither
			// has a value, the stored setting is kept.
			settings.DepoRunSplitNameFormat = this.SelectedNameFormatText ?? this.SelectedNameFormat?.Value ?? settings.DepoRunSplitNameFormat;
		}

		/// <summary>
		/// Handles updates to properties related to rule validation by delaying
		/// invocations to <see cref="Validate"/> during periods of rapid updates.
		/// </summary>
		private void ValidateThrottled()
		{
			// The dialog counts as invalid right away, so it cannot be confirmed while a
			// validation run is still pending.
			this.IsValid = false;
			// Rapid edits to the ID or the split method start at most one validation, 500 ms after
			// the last edit. A failed run is passed to the background-operation handler, so it is
			// not left unobserved.
			_ = this.Notifier.InvokeThrottled( this.Validate, 500 ).HandleFaulted( OblaRo.Feature.Tasks_BackgroundOperation );
		}

		/// <summary>
		/// Evaluates the rules for validity and updates the view properties.
		/// </summary>
		private async global::System.Threading.Tasks.Task Validate()
		{
			// clean the media ID
			var mediaId = OblaRo.BarcodeHelper.CleanBarcode( this.MediaId, false );

			// clear validation properties
			this.IdPreview = null;
			// The error and the valid flag are cleared before any early return. Each failure path
			// then sets its own Error and clears this message.
			this.Message = "Checking media IDs...";
			this.Error = null;
			this.IsValid = false;

			// check for valid media ID
			if( OblaRo.BarcodeHelper.IsValidId( mediaId ) == false )
			{
				this.Message = null;
				this.Error = "Invalid media ID.";
				return;
			}

			var splitMethod = this.SelectedSplitMethod?.Value;

			// check for valid split method
			if( splitMethod == null )
			{
				this.Message = null;
				this.Error = "No split method specified.";
				return;
			}

			// do not allow a source without designations
			if( this.Source == null || this.Source.ChildCount == 0 )
			{
				this.Message = null;
				this.Error = "Nothing to split.";
				return;
			}

			// get the number of designations we will be adding
			var newDesignationCount = this.Source.ChildCount;

			// Auto-advance clips stay in the list of the clip before them, so each clip without
			// auto-advance closes one new list. If the last clip has auto-advance, its group has
			// not been closed yet, so one more list is counted. Example: flags [on, off, on] give
			// 1 + 1 = 2 lists.
			if( splitMethod.Value == OblaRo.Settings.DepoRunSplitMethod.SplitOnAutoAdvance )
			{
				// The count below reads scene options from the loaded children, so the children
				// must be loaded before the count is taken.
				await this.Source.LoadChildren( this.OblaRoContext.Repository );
				newDesignationCount = this.Source.Children.ReadOnly.Count( c => OblaRo.Models.MediaRecord.GetOptions<OblaRo.Models.SceneOptions>( c ).IsAutoAdvance == false );
				var lastChild = this.Source.Children.ReadOnly.LastOrDefault();

				if( lastChild != null && OblaRo.Models.MediaRecord.GetOptions<OblaRo.Models.SceneOptions>( lastChild ).IsAutoAdvance )
					newDesignationCount++;
			}

			var idPrefix = mediaId;
			var idInteger = 1L;

			// The numeric tail of the entered ID becomes the counter and the rest becomes the
			// prefix. Example: "ABC007" gives the prefix "ABC" and 7, so the IDs come out as
			// "ABC7", "ABC8" with no zero padding. An ID with no numeric tail is used whole as the
			// prefix, and numbering starts at 1.
			if( OblaRo.BarcodeHelper.TryGetLastInteger( mediaId, out var prefix, out var integer ) )
			{
				idPrefix = prefix;
				idInteger = integer;
			}

			// One query fetches every record whose barcode begins with the prefix, so the loop
			// below checks each candidate ID against it in memory.
			var filter = new OblaRo.Data.L1BarcodeBeginsWithFilter( idPrefix );
			var range = new OblaRo.Data.RecordRange( filter );
			var referenceMedia = await this.OblaRoContext.Repository.L1Media.SelectRecords( range );
			var idList = new global::System.Collections.Generic.List<string>();

			// Any single clash rejects the whole starting ID, and nothing is kept from the IDs
			// checked before it.
			for( var i = 0; i < newDesignationCount; i++ )
			{
				mediaId = $"{idPrefix}{idInteger + i}";

				var media = referenceMedia.FirstOrDefault( m => OblaRo.Comparers.IdComparer.Default.Equals( m.Id, mediaId ) );

				if( media != null )
				{
					this.Error = "The entered starting ID conflicts with existing media.";
					this.Message = null;
					return;
				}

				// Only the first two IDs and the last one are kept, which is all the preview
				// needs.
				if( i < 2 || i == newDesignationCount - 1 )
					idList.Add( mediaId );
			}

			// With four or more IDs the middle ones are hidden. Example: 5 lists from "A1" show
			// "A1, A2, ... A5". With three or fewer, every kept ID is listed.
			if( newDesignationCount > 3 )
			{
				this.IdPreview = $"{string.Join( ", ", idList.Take( 2 ) )}, ... {idList.Last()}";
            }
			else
			{
				this.IdPreview = string.Join( ", ", idList );
            }

			this.Message = $"{newDesignationCount} new designation {"list".ToQuantity( newDesignationCount )} will be created";
			this.Error = null;
			this.IsValid = true;
		}

        /// <summary>
        /// Gets the service that provides context for designation lists.
        /// </summary>
        private OblaRo.Services.IDesignationsContext DesignationsContext { get; }

        /// <inheritdoc/>
        public OblaRo.Models.DepoRun Source { get; set; }


		/// <summary>
		/// Gets or sets the starting barcode value of the request.
		/// </summary>
		public string MediaId
		{
			get { return _mediaId; }
			set
			{
				// The throttled validation is only started when the value actually changes.
				if( this.Notifier.SetProperty( ref _mediaId, value, "MediaId" ) )
				{
					this.ValidateThrottled();
					this.OnPropertyChanged( "MediaId" );
				}
			}
		}

		/// <summary>
		/// Gets or sets the validation error, if any, for the media ID.
		/// </summary>
		public string Error
		{
			get { return _error; }
			set
			{
				if( this.Notifier.SetProperty( ref _error, value, "Error" ) )
				{
					// HasError is computed from Error, so it is raised along with Error.
					this.OnPropertyChanged( "HasError" );
					this.OnPropertyChanged( "Error" );
				}
			}
		}

		/// <summary>
		/// Gets or sets a message that describes the outcome of the action.
		/// </summary>
		public string Message
		{
			get { return _message; }
			set
			{
				if( this.Notifier.SetProperty( ref _message, value, "Message" ) )
				{
					// HasMessage is computed from Message, so it is raised along with Message.
					this.OnPropertyChanged( "HasMessage" );
					this.OnPropertyChanged( "Message" );
				}
			}
		}

		/// <summary>
		/// Gets a preview of media IDs that will be generated by the user's selections.
		/// </summary>
		public string IdPreview
		{
			get { return _idPreview; }
			set
			{
				if( this.Notifier.SetProperty( ref _idPreview, value, "IdPreview" ) )
				{
					// HasIdPreview is computed from IdPreview, so it is raised along with
					// IdPreview.
					this.OnPropertyChanged( "HasIdPreview" );
					this.OnPropertyChanged( "IdPreview" );
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that determines whether the action is valid to execute.
		/// </summary>
		public bool IsValid
		{
			get { return _isValid; }
			set { this.Notifier.SetProperty( ref _isValid, value, "IsValid" ); }
		}

		/// <summary>
		/// Gets a value that determines whether the view model has a validation error.
		/// </summary>
		public bool HasError => string.IsNullOrEmpty( this.Error ) == false;

		/// <summary>
		/// Gets a value that determines whether the view model has a preview of the resulting barcodes.
		/// </summary>
		public bool HasIdPreview => string.IsNullOrEmpty( this.IdPreview ) == false;

		/// <summary>
		/// Gets a value that determines whether the view model has a message to present to the user.
		/// </summary>
		public bool HasMessage => string.IsNullOrEmpty( this.Message ) == false;

		/// <summary>
		/// Gets or sets the currently selected option for the split name format.
		/// </summary>
		public Methodical.Option<string> SelectedNameFormat
		{
			get { return _selectedNameFormat; }
			set { this.Notifier.SetProperty( ref _selectedNameFormat, value, "SelectedNameFormat" ); }
		}

		/// <summary>
		/// Gets or sets the formatted text of the selected name format option.
		/// </summary>
		public string SelectedNameFormatText
		{
			get { return _selectedNameFormatText; }
			set { this.Notifier.SetProperty( ref _selectedNameFormatText, value, "SelectedNameFormatText" ); }
		}

		/// <summary>
		/// Gets or sets the selected option for the split method.
		/// </summary>
		public Methodical.Option<OblaRo.Settings.DepoRunSplitMethod> SelectedSplitMethod
		{
			get { return _selectedSplitMethod; }
			set
			{
				if( this.Notifier.SetProperty( ref _selectedSplitMethod, value, "SelectedSplitMethod" ) )
				{
					// Changing the split method changes how many lists are counted, so the IDs are
					// validated again.
					this.ValidateThrottled();
					this.OnPropertyChanged( "SelectedSplitMethod" );
				}
			}
		}

		/// <summary>
		/// Gets the name format string for the new designations.
		/// </summary>
		public string NameFormat => this.SelectedNameFormatText ?? this.SelectedNameFormat?.Value;

		/// <summary>
		/// Gets the split method for the new designations.
		/// </summary>
		public OblaRo.Settings.DepoRunSplitMethod SplitMethod => this.SelectedSplitMethod.Value;

		/// <summary>
		/// Gets the starting barcode value of the request.
		/// </summary>
		public string BeginMediaId => this.MediaId;
	}
}
