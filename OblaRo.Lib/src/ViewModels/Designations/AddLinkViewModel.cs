/*
 * Dialog view model that links a transcript line of a designation to a media record, or clears
 * that line's link when the media ID is left blank. ValidateYesResult looks up a non-blank ID in
 * the case repository. If a media record is found, it is stored in ValidatedMedia; if not, a
 * warning is shown and validation fails. OnYesResult relies on that stored record: a null value
 * means an unlink, so it inserts a clear link, and otherwise it inserts a link with the dialog's
 * display options. Both writes use one read-write repository session, which is then committed. The
 * split-screen choice is read from app settings when the view appears and is written back only
 * when a real link is saved.
 */
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.Transcripts;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Modal dialog that accepts a media ID and parameters for linking.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IAddLinkViewModel) })]
public class AddLinkViewModel : CaseScopedDialogViewModel, IAddLinkViewModel
{
    #region Initialization

    public AddLinkViewModel(
        Designation designation,
        TranscriptLine line,
        ICaseContext caseContext,
        ITranscriptToolkit transcriptToolkit,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Add Link";
        YesOkCaption = "Save Changes";

        // Both values are checked here, before they are stored, because OnYesResult passes them
        // straight to the toolkit without further checks.
        Guard.IsNotNull(designation, nameof(designation));
        Guard.IsNotNull(line, nameof(line));

        TranscriptToolkit = transcriptToolkit;
        Designation = designation;
        Line = line;
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // This runs each time the view appears, so any SplitScreen value set before then is
        // replaced by the stored default.
        SplitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;
    }

    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult())
            return false;

        // if media ID is blank, this will create an unlink
        var mediaId = MediaId;
        // A null, empty or whitespace-only ID skips the lookup and leaves the result as an unlink.
        if (!string.IsNullOrWhiteSpace(mediaId))
        {
            //// verify media ID exists
            var readResult = await CaseContext.Repository.Read(r => r.FindByMediaId(mediaId));
            // Only the first result that is an IMediaRecord counts; results of other kinds are
            // ignored, and an empty result gives null.
            var media = readResult.OfType<IMediaRecord>().FirstOrDefault();

            if (media == null)
            {
                var msg = $"The ID '{mediaId}' isn't a valid media source.";

                await NavigationService.ShowWarningDialog(msg, "Error");

                return false;
            }

            // The found record is kept so that OnYesResult can reuse it without querying the
            // repository again.
            ValidatedMedia = media;
        }

        return true;
    }

    protected override async Task OnYesResult()
    {
        var media = ValidatedMedia;
        bool isUnlink = media == null;

        // The insert and the commit share this one session, and the using block disposes it on
        // exit, including when an insert throws before CommitChanges.
        using (var repo = await CaseContext.Repository.OpenReadWrite())
        {
            if (isUnlink)
            {
                Link = await TranscriptToolkit.InsertClearLink(Designation, Line, default, repo);
            }
            else
            {
                Link = await TranscriptToolkit.InsertLink(
                    Designation, Line, media, false, HideScrollingText, HideVideo, SplitScreen, default, repo);

                // The default is updated only on the link path, so clearing a link never changes
                // the remembered split-screen choice.
                OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen = SplitScreen;
            }

            await repo.CommitChanges();
        }

        // The base handler runs last, after the changes are committed and Link is set.
        await base.OnYesResult();
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// The Designation being linked.
    /// </summary>
    public Designation Designation { get; }
    
    /// <summary>
    /// The TranscriptLine being linked.
    /// </summary>
    public TranscriptLine Line { get; }

    /// <summary>
    /// The Link to be returned.
    /// </summary>
    public Link Link { get; private set; } = null;

    //// MediaId
    private string _mediaId;
    public string MediaId
    {
        get { return _mediaId; }
        set { Notifier.SetProperty(ref _mediaId, value, nameof(MediaId)); }
    }

    //// SplitScreen
    private bool _splitScreen = false;
    public bool SplitScreen
    {
        get { return _splitScreen; }
        set { Notifier.SetProperty(ref _splitScreen, value, nameof(SplitScreen)); }
    }

    //// HideVideo
    private bool _hideVideo = false;
    public bool HideVideo
    {
        get { return _hideVideo; }
        set { Notifier.SetProperty(ref _hideVideo, value, nameof(HideVideo)); }
    }

    //// HideScrollingText
    private bool _hideScrollingText = false;
    public bool HideScrollingText
    {
        get { return _hideScrollingText; }
        set { Notifier.SetProperty(ref _hideScrollingText, value, nameof(HideScrollingText)); }
    }

    #endregion

    #region Private members

    // Only ValidateYesResult assigns this, and only after a successful lookup; OnYesResult reads
    // null as a request to unlink.
    private IMediaRecord ValidatedMedia { get; set; }

    private ITranscriptToolkit TranscriptToolkit { get; }
    
    #endregion
}
