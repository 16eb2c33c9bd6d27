/*
 * Holds the visibility flags for the transcript toolbar's buttons, menus, lists and fields,
 * layered on the shared toolbar settings of its base class. SetDefaults, CopyTo and IsEquivalent
 * each run the base version first and then handle the eleven flags declared here. A flag added
 * later must be added to all three, or it will not be reset, copied or compared. Each flag's
 * setter goes through Notifier.SetProperty. The go-to and search setters also raise a change for
 * the combined IsGoToOrSearchFieldVisible, which has no backing field of its own.
 */
namespace OblaRo.Settings;


public class TranscriptToolbarSettings
  : ToolbarSettings<TranscriptToolbarSettings>
{
  public override void SetDefaults()
  {
    // The base defaults run first, so shared toolbar state is reset before the transcript flags
    // are set here.
    base.SetDefaults();

    // Every transcript control starts visible, so IsGoToOrSearchFieldVisible also reads true after
    // defaults.
    IsPublishButtonVisible                     = true;
    IsPreviewSelectionButtonVisible            = true;
    IsAddSelectionButtonVisible                = true;
    IsAddFullTranscriptAsNewListButtonVisible  = true;
    IsPinTranscriptButtonVisible               = true;
    IsTextSizeMenuVisible                      = true;
    IsDepositionListVisible                    = true;
    IsHighlighterListVisible                   = true;
    IsShowHideColumnMenuVisible                = true;
    IsGoToFieldVisible                         = true;
    IsSearchFieldVisible                       = true;
  }


  public override void CopyTo(TranscriptToolbarSettings destination, bool deepCopy = false)
  {
    // deepCopy matters only to the base copy; the flags below are plain booleans, so copying them
    // by value is complete either way.
    base.CopyTo(destination, deepCopy);

    destination.IsPublishButtonVisible                     = IsPublishButtonVisible;
    destination.IsPreviewSelectionButtonVisible            = IsPreviewSelectionButtonVisible;
    destination.IsAddSelectionButtonVisible                = IsAddSelectionButtonVisible;
    destination.IsAddFullTranscriptAsNewListButtonVisible  = IsAddFullTranscriptAsNewListButtonVisible;
    destination.IsPinTranscriptButtonVisible               = IsPinTranscriptButtonVisible;
    destination.IsTextSizeMenuVisible                      = IsTextSizeMenuVisible;
    destination.IsDepositionListVisible                    = IsDepositionListVisible;
    destination.IsHighlighterListVisible                   = IsHighlighterListVisible;
    destination.IsShowHideColumnMenuVisible                = IsShowHideColumnMenuVisible;
    destination.IsGoToFieldVisible                         = IsGoToFieldVisible;
    destination.IsSearchFieldVisible                       = IsSearchFieldVisible;
  }


  public override bool IsEquivalent(object other, Tolerance tolerance)
  {
    // The tolerance is handed only to the base comparison; the transcript flags below are compared
    // exactly.
    if (!base.IsEquivalent(other, tolerance)) return false;

    // The is-not pattern also matches null, so a null or differently typed object fails here
    // before any flag is read.
    if (other is not TranscriptToolbarSettings TranscriptOther) return false;

    if (TranscriptOther.IsPublishButtonVisible                    != IsPublishButtonVisible) return false;
    if (TranscriptOther.IsPreviewSelectionButtonVisible           != IsPreviewSelectionButtonVisible) return false;
    if (TranscriptOther.IsAddSelectionButtonVisible               != IsAddSelectionButtonVisible) return false;
    if (TranscriptOther.IsAddFullTranscriptAsNewListButtonVisible != IsAddFullTranscriptAsNewListButtonVisible) return false;
    if (TranscriptOther.IsPinTranscriptButtonVisible              != IsPinTranscriptButtonVisible) return false;
    if (TranscriptOther.IsTextSizeMenuVisible                     != IsTextSizeMenuVisible) return false;
    if (TranscriptOther.IsDepositionListVisible                   != IsDepositionListVisible) return false;
    if (TranscriptOther.IsHighlighterListVisible                  != IsHighlighterListVisible) return false;
    if (TranscriptOther.IsShowHideColumnMenuVisible               != IsShowHideColumnMenuVisible) return false;
    if (TranscriptOther.IsGoToFieldVisible                        != IsGoToFieldVisible) return false;
    if (TranscriptOther.IsSearchFieldVisible                      != IsSearchFieldVisible) return false;

    return true;
  }


  /// <summary>
  /// These fields start as the C# default of false; they become true only when SetDefaults runs or
  /// a setter assigns them.
  /// </summary>
  private bool _isPublishButtonVisible,
               _isPreviewSelectionButtonVisible,
               _isAddSelectionButtonVisible,
               _isAddFullTranscriptAsNewListButtonVisible,
               _isPinTranscriptButtonVisible,
               _isTextSizeMenuVisible,
               _isDepositionListVisible,
               _isHighlighterListVisible,
               _isShowHideColumnMenuVisible,
               _isGoToFieldVisible,
               _isSearchFieldVisible;


  public bool IsPublishButtonVisible
  {
    get { return _isPublishButtonVisible; }
    set { Notifier.SetProperty(ref _isPublishButtonVisible, value); }
  }


  public bool IsPreviewSelectionButtonVisible
  {
    get { return _isPreviewSelectionButtonVisible; }
    set { Notifier.SetProperty(ref _isPreviewSelectionButtonVisible, value); }
  }


  public bool IsAddSelectionButtonVisible
  {
    get { return _isAddSelectionButtonVisible; }
    set { Notifier.SetProperty(ref _isAddSelectionButtonVisible, value); }
  }


  public bool IsAddFullTranscriptAsNewListButtonVisible
  {
    get { return _isAddFullTranscriptAsNewListButtonVisible; }
    set { Notifier.SetProperty(ref _isAddFullTranscriptAsNewListButtonVisible, value); }
  }


  public bool IsPinTranscriptButtonVisible
  {
    get { return _isPinTranscriptButtonVisible; }
    set { Notifier.SetProperty(ref _isPinTranscriptButtonVisible, value); }
  }


  public bool IsTextSizeMenuVisible
  {
    get { return _isTextSizeMenuVisible; }
    set { Notifier.SetProperty(ref _isTextSizeMenuVisible, value); }
  }


  public bool IsDepositionListVisible
  {
    get { return _isDepositionListVisible; }
    set { Notifier.SetProperty(ref _isDepositionListVisible, value); }
  }


  public bool IsHighlighterListVisible
  {
    get { return _isHighlighterListVisible; }
    set { Notifier.SetProperty(ref _isHighlighterListVisible, value); }
  }


  public bool IsShowHideColumnMenuVisible
  {
    get { return _isShowHideColumnMenuVisible; }
    set { Notifier.SetProperty(ref _isShowHideColumnMenuVisible, value); }
  }


  public bool IsGoToFieldVisible
  {
    get { return _isGoToFieldVisible; }
    set
    {
      // Both notices are raised only when SetProperty reports a change: first the combined
      // IsGoToOrSearchFieldVisible, then this property's own name.
      if (Notifier.SetProperty(ref _isGoToFieldVisible, value, out _))
      {
        OnPropertyChanged(nameof(IsGoToOrSearchFieldVisible));
        OnPropertyChanged(nameof(IsGoToFieldVisible));
      }
    }
  }


  public bool IsSearchFieldVisible
  {
    get { return _isSearchFieldVisible; }
    set
    {
      // This mirrors the go-to setter: on a real change it notifies the combined flag first and
      // then IsSearchFieldVisible.
      if (Notifier.SetProperty(ref _isSearchFieldVisible, value, out _))
      {
        OnPropertyChanged(nameof(IsGoToOrSearchFieldVisible));
        OnPropertyChanged(nameof(IsSearchFieldVisible));
      }
    }
  }


  /// <summary>
  /// This value is computed on every read. For example, go-to hidden and search shown gives true,
  /// and only both hidden gives false. Its change notices come only from the IsGoToFieldVisible and
  /// IsSearchFieldVisible setters, so anything else that changes either flag must also raise this
  /// name.
  /// </summary>
  public bool IsGoToOrSearchFieldVisible => (IsGoToFieldVisible || IsSearchFieldVisible);
}
