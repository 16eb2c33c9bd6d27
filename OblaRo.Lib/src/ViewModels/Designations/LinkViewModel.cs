/*
 * Lets a user attach a media asset to a Link record by ID and place the link at a page and line
 * inside its parent designation, saving each change to the case repository. The MediaId, Page,
 * Line, HideText, HideVideo and IsSplitScreen setters update the bound item, then call SaveChanges
 * unless IsEditing is true; CommitEdit clears IsEditing and saves. A media ID is looked up through
 * a held case context, and an L1 match may be swapped for its first child record. A page/line is
 * checked against the transcript and the designation limit, and it also resets the link's start
 * time. The async work started from setters is not awaited, and HandleFaulted routes its faults to
 * logging.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( ILinkViewModel ) )]
    public class LinkViewModel : ItemViewModel<Link>, ILinkViewModel
    {
        public LinkViewModel( IViewModelContext viewModelContext )
            : base( viewModelContext ){}

        /// <summary>
        /// Raised with cancelable args after a media ID has been processed, and when editing ends
        /// with no media ID; if a handler cancels, the save and the IsLinked notification are
        /// skipped.
        /// </summary>
        public event EventHandler<ChangeEventArgs<string>> MediaIdChanged;

   
        /// <summary>
        /// Text shown for MediaId. It is reloaded from the attachment barcode on item changes, set
        /// to null by ClearLink, put back to the previous text after a failed lookup, and replaced
        /// by the child's ID on L1 substitution.
        /// </summary>
        private string       _mediaId;
        private bool         _isEditing;


        public void BeginEdit(){}

        public void CancelEdit(){}

        /// <summary>
        /// IsEditing is cleared before the save, so a missing media ID raises MediaIdChanged first;
        /// the save then runs in the background.
        /// </summary>
        public void CommitEdit()
        {
            IsEditing = false;
            SaveChanges().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
        }

        /// <summary>
        /// With no item there is nothing to delete, so a finished task comes back; otherwise the
        /// DeleteRecords command removes the link without asking the user.
        /// </summary>
        public Task DeleteLink()
        {
            if ( Item is null )
                return Task.CompletedTask;

            var param = new DeleteRecordsCommandParameter()
            {
                Records = Item.AsReadOnlyArrayOfWhereNotNull(),

                SuppressConfirmationPrompt = true
            };

            return Commands.DeleteRecords.Execute( param );
        }

        /// <summary>
        /// Both item events lead to OnItemChanged, so edits made elsewhere refresh every bound
        /// property.
        /// </summary>
        protected override void BindItem( Link item )
        {
            base.BindItem( item );

            item.Changed          += Item_Changed;
            item.AssociatedChanged += Item_AssociatedChanged;
        }

        protected override void OnItemChanged()
        {
            base.OnItemChanged();

            var link = Item;

            if ( link is null )
                return;

            // An unattached link gives an empty string here, while ClearLink stores null;
            // IsEditing treats both as no media ID.
            _mediaId = link.Attachment?.Barcode ?? string.Empty;

            OnPropertyChanged( nameof( MediaId    ) );
            OnPropertyChanged( nameof( IsLinked   ) );
            OnPropertyChanged( nameof( Page       ) );
            OnPropertyChanged( nameof( Line       ) );
            OnPropertyChanged( nameof( HideText   ) );
            OnPropertyChanged( nameof( HideVideo  ) );
            OnPropertyChanged( nameof( IsSplitScreen ) );
        }

        private async Task OnMediaIdChanged( string value , string previousValue )
        {
            MediaId mediaId = default;

            // Phantom items skip the parse check and keep a default mediaId. A non-phantom item
            // with text that does not parse, null included, has its link cleared.
            if ( !Item.IsPhantom && !OblaRo.Models.MediaId.TryParse( value, out mediaId ) )
            {
                await ClearLink();
                return;
            }

            try
            {
                bool isMediaInvalid = false;

                // The repository is queried only when the parsed ID differs from the current
                // barcode and a case context can be held; otherwise the attachment stays as it is.
                if ( !BarcodeComparer.Default.Equals( mediaId.ToString(), Item.Attachment?.Barcode ) && ViewModelContext.Case.TryHold(out var caseContext) )
                {
                    using ( caseContext )
                    {
                        var result = await caseContext.Repository.Read(
                            reader => reader.FindByMediaId( mediaId.ToString(),
                                new FindMediaOptions( RecordRange.First ) ) );

                        // Only the first record is requested, so a single match decides the
                        // attachment.
                        var match = result.FirstOrDefault();
                        
                        if ( match is null )
                        {
                            await NavigationService.ShowWarningDialog(
                                $"The ID '{mediaId}' is not a valid media source.", "Error", false);

                            // A failed lookup puts the previous text back and marks the input
                            // invalid, so no save and no IsLinked notification follow.
                            this._mediaId = previousValue;
                            value = null;
                            isMediaInvalid = true;
                        }
                        else
                        {
                            //  Allow users to assign a media asset using its L1 ID and we'll substitute the
                            //  reference with the master L2 video file for simplicity
                            if( match is IL1Media l1 && mediaId.Level == 1 && await l1.GetChildAt(0, caseContext.Repository) is IMediaRecord child )
                            {
                                // _mediaId now holds the child's ID, so the notification in the
                                // finally block shows the L2 ID instead of the typed L1 ID.
                                match     = child;
                                _mediaId  = child.MediaId.ToString();
                            }
                            
                            Item.Attachment = match;
                        }
                    }
                }

                if ( !isMediaInvalid )
                {
                    Item.GetAttributes().Unlink = false;
                }

                // The handler is copied to a local before it is checked and called. It still runs
                // for an invalid ID, and its args carry the parsed ID string, not the raw input.
                var mediaHandler = MediaIdChanged;

                if ( mediaHandler is not null )
                {
                    var cancelArgs = new ChangeEventArgs<string>( mediaId.ToString(), previousValue, isCancelable: true );
                    mediaHandler.Invoke( this, cancelArgs );

                    if ( cancelArgs.IsCancelled )
                    {
                        return;
                    }
                }

                if( isMediaInvalid )
                    return;

                if ( !IsEditing )
                {
                    await SaveChanges();
                }

                OnPropertyChanged( nameof( IsLinked ) );
            }
            finally
            {
                // Runs on every exit, early returns and exceptions included, so the UI reads back
                // whatever _mediaId ended up holding.
                OnPropertyChanged( nameof( MediaId ) );
            }            
        }

        private async Task OnPageLineChanged( PageLine? pageLineValue )
        {
            // A null or empty page/line is taken as a request to unlink.
            var pageLine = pageLineValue ?? PageLine.Empty;

            if ( pageLine.IsEmpty )
            {
                await ClearLink();
                return;
            }

            try
            {
                var   isOutOfBounds = false;
                var   limitRange    = Item.Parent.Limit?.PageLineRange ?? PageLineRange.Empty;
                var   linesPerPage  = Item.Parent.Parent.Parent.Transcript?.LinesPerPage ?? 0;

                if ( !pageLine.Line.IsBetween( 1, linesPerPage ) || !limitRange.Contains( pageLine ) )
                {
                    await NavigationService.ShowWarningDialog(
                        $"The page/line {pageLine} can't be used because it falls outside of the designation.", "Error", false );
                    isOutOfBounds = true;
                }

                // A rejected value leaves Item untouched; the finally block then notifies Page and
                // Line so the UI goes back to the stored values.
                if ( isOutOfBounds )
                {
                    return;
                }

                Item.Page = pageLine.Page;
                Item.Line = pageLine.Line;

                // ResetTime reads Page and Line back from the item, so it must run after both are
                // assigned.
                ResetTime();

                if ( !IsEditing )
                {
                    SaveChanges().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }

                OnPropertyChanged( nameof( IsLinked ) );
            }
            finally
            {
                OnPropertyChanged( nameof( Page ) );
                OnPropertyChanged( nameof( Line ) );
            }
        }

        /// <summary>
        /// Marks the link as deliberately unlinked and drops the attachment. The attachment is set
        /// to null before IsSplitScreen, so for a non-phantom item IsLinked is already false and
        /// the app-wide split-screen default stays as it is.
        /// </summary>
        private async Task ClearLink()
        {
            Item.GetAttributes().Unlink = true;
            Item.Attachment = null;
            IsSplitScreen = false;

            if ( !IsEditing )
            {
                await SaveChanges();
            }

            // The text is cleared after the save, then MediaId and IsLinked are notified so
            // bindings show the empty link.
            _mediaId = null;

            OnPropertyChanged( nameof( MediaId ) );
            OnPropertyChanged( nameof( IsLinked ) );
        }

        /// <summary>
        /// Sets StartTime to the video start time of the transcript line at the item's page/line,
        /// kept inside the designation's time range minus padding at each end. For a range of 10s
        /// to 70s with 2s padding, the 60s duration is more than 4s, so the limit is 12s to 68s;
        /// when the duration is not more than twice the padding, no limit is applied.
        /// </summary>
        private void ResetTime()
        {
            var designation = Item.Parent;

            if ( designation is null )
                return;

            if ( !ViewModelContext.Case.TryHold( out var caseContext ) )
                return;

            using ( caseContext )
            {
                if ( !designation.TryGetTranscriptLines( out var lines ) )
                    return;

                var page = new PageLine( Page, Line );
                var lineIndex = lines.FindLineIndex( pageLine: page );

                // If the page/line is not found in the transcript, the start time stays unchanged.
                if ( lineIndex < 0 )
                    return;

                //  Reset start time to active transcript time
                var startTime = lines[lineIndex].VideoStartTime;

                //  Constrain to parent designation
                var designationRange = Item.Parent?.TimeRange ?? TimeRange.Empty;
                var padding = AppSettings.Designations.LinkPadding;

                if ( !designationRange.IsEmpty && designationRange.Duration > padding + padding )
                {
                    var limit = new TimeRange( designationRange.Begin + padding, designationRange.End - padding );
                    startTime = startTime.Constrain( limit );
                }

                // The tuned flag is cleared because the start time has just been recomputed from
                // the transcript.
                Item.GetAttributes().IsTuned = false;
                Item.StartTime               = startTime;
            }
        }

        /// <summary>
        /// Does nothing when there is no parent designation or no case context can be held.
        /// Otherwise, in one read-write session, it writes the designation's children sorted by
        /// start time, if there are any, then the link, then commits.
        /// </summary>
        private async Task SaveChanges()
        {
            var link        = Item;
            var designation = link?.Parent;

            if( designation is null )
                return;

            if( !ViewModelContext.Case.TryHold( out var caseContext ) )
                return;

            using( caseContext  )
            {
                var sorted = MediaRecord.SortChildrenByStartTime(designation);

                var repo = await caseContext.Repository.OpenReadWrite();

                using( repo )
                {
                    if ( sorted.Count > 0 )
                    {
                        await repo.Update( sorted );
                    }

                    await repo.Save( link );

                    await repo.CommitChanges();
                }
            }
        }

        private void Item_AssociatedChanged( object sender, EventArgs e )
        {
            OnItemChanged();
        }

        private void Item_Changed( object sender, EventArgs e )
        {
            OnItemChanged();
        }


        /// <summary>
        /// A phantom item counts as linked even with no attachment. Setting false assigns null to
        /// MediaId, which unlinks a non-phantom item; setting true only raises the notification.
        /// </summary>
        public bool IsLinked
        {
            get => Item.IsPhantom || Item.Attachment is not null;
            set
            {
                if( !value )
                    MediaId = null;

                OnPropertyChanged( nameof( IsLinked ) );
            }
        }

        public string MediaId
        {
            get => _mediaId;
            set
            {
                // When a MediaIdChanged subscriber exists, setting the same value still
                // reprocesses it and raises the event again; without a subscriber, SetProperty
                // returns false for an unchanged value and nothing happens.
                if ( MediaIdChanged is not null && value == _mediaId )
                {
                    OnMediaIdChanged( value, _mediaId ).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    return;
                }

                if( !this.Notifier.SetProperty( ref _mediaId, value, out string previous ) )
                    return;

                OnPropertyChanged( nameof( MediaId ) );

                // MediaId is notified at once with the new text and again when processing
                // finishes, because the lookup may restore or replace it.
                OnMediaIdChanged( value, previous ).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        public int Page
        {
            get => Item.Page;
            set
            {
                if ( Item.Page == value )
                    return;

                var asPageLine = new PageLine( value, Item.Line );

                // Item.Page is not assigned here; OnPageLineChanged stores it only after checks,
                // so the immediate notification may still show the old page until that method
                // notifies again.
                OnPageLineChanged( asPageLine ).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                
                OnPropertyChanged( nameof( Page ) );
            }
        }

        public int Line
        {
            get => Item.Line;
            set
            {
                if ( Item.Line == value )
                    return;

                var asPageLine = new PageLine( Item.Page, value );

                // Same as Page: the line is stored only once validation passes.
                OnPageLineChanged( asPageLine ).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                OnPropertyChanged( nameof( Line ) );
            }
        }

        public bool HideText
        {
            get => Item.Attributes?.HideText ?? false;
            set
            {    
                // When Attributes is null, comparing null with a bool is false, so the setter
                // continues and writes through GetAttributes.
                if( Item.Attributes?.HideText == value )
                    return;

                Item.GetAttributes().HideText = value;

                if ( !IsEditing )
                {
                    SaveChanges().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
                }

                OnPropertyChanged( nameof( HideText ) );
            }
        }

        public bool HideVideo
        {
            get => Item.Attributes?.HideVideo ?? false;
            set
            {
                // Same null handling as HideText: a missing attribute set never matches, so the
                // value is written.
                if( Item.Attributes?.HideVideo == value )
                    return;

                Item.GetAttributes().HideVideo = value;

                if ( !IsEditing )
                {
                    SaveChanges().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
                }

                OnPropertyChanged( nameof( HideVideo ) );
            }
        }

        public bool IsSplitScreen
        {
            get => Item.Attributes?.IsSplitScreen ?? false;
            set
            {
                //  Do not allow an unlinked Link control to be marked as split-screen
                //  because split-screen implies that there is video asset
                if( Item.Attributes?.IsSplitScreen == value || ( Item.Attributes is null && !value ) )
                    return;

                // Only a linked or phantom link changes the app-wide split-screen default below.
                Item.GetAttributes().IsSplitScreen = value;

                //  Changes the default for new links
                if( IsLinked )
                {
                    OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen = value;
                }

                if ( !IsEditing )
                {
                    SaveChanges().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
                }

                OnPropertyChanged( nameof( IsSplitScreen ) );
            }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if ( _isEditing == value )
                    return;

                // The field is updated before the event, so a cancelled MediaIdChanged leaves
                // IsEditing changed but skips its notification.
                _isEditing = value;

                //  User cancels the link
                if ( !value && string.IsNullOrEmpty( _mediaId ) )
                {
                    var mediaHandler = MediaIdChanged;

                    if( mediaHandler is not null )
                    {
                        var cancelArgs = new ChangeEventArgs<string>( null, null, isCancelable: true );
                        mediaHandler.Invoke( this, cancelArgs );

                        if( cancelArgs.IsCancelled )
                            return;
                    }
                }

                OnPropertyChanged( nameof( IsEditing ) );
            }
        }
    }
}
