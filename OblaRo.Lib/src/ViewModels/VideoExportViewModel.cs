/*
 * Drives the video export dialog: when the view appears it loads saved export settings into
 * bindable options, it checks in the background whether the selected records can be exported at
 * their source size, and on confirmation it writes the user's choices back into the settings and
 * the shared encoder parameters. OnViewAppearing fills the selections first and then calls
 * UpdateOptions(true), which rebuilds the format and caption lists and starts the media check. The
 * size flags are linked: enabling scrolling text or linked documents, or finding no raw video,
 * forces IsScaled on, and IsOriginalSize is always its inverse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Media;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IVideoExportViewModel))]
public class VideoExportViewModel : ExportViewModelBase, IVideoExportViewModel
{
  /// <summary>
  /// Used only by HasAnyRawVideoInternal, to read the media info of segment files.
  /// </summary>
  private readonly IAudiovisualProbe _avProbe;
  private bool _useHighlighterColors;
  private bool _includeClosedCaptions;
  private bool _includeScrollingText;
  private bool _includeLinkedDocs;
  private bool _hasDesignations;
  private bool _isScaled;
  private bool _hasAnyRawVideo;
  private bool _saveAsSeparateFiles;
  private Option<AudiovisualEncodingParameters>? _selectedFormat;
  private Option<ClosedCaptionFormat>? _selectedClosedCaptionFormat;
  private Option<int>? _selectedResolution;
  private Option<VideoSeparationMethod>? _selectedExportSplitMethod;

  #region Properties
  public Options<AudiovisualEncodingParameters> Formats { get; } = new();

  public Option<AudiovisualEncodingParameters>? SelectedFormat
  {
    get => _selectedFormat;
    set
    {
      if (!this.Notifier.SetProperty(ref _selectedFormat, value, out var oldValue)) return;

      // The cast to object makes this a reference comparison, so an item is marked only if its
      // value is the same parameters instance as the selected one.
      foreach (var item in Formats.WhereNotNull()) item.IsSelected = (object)item.Value == value?.Value;

      // With false, UpdateOptions only resets the confirm caption; the lists are rebuilt only when
      // it is called with true.
      UpdateOptions(false);

      OnPropertyChanged(nameof(SelectedFormat));
    }
  }

  public Options<int> Resolutions { get; } = new();

  public Option<int>? SelectedResolution
  {
    get => _selectedResolution;
    set
    {
      if (!this.Notifier.SetProperty(ref _selectedResolution, value, out var oldValue)) return;
      OnPropertyChanged(nameof(SelectedResolution));
    }
  }

  public Options<ClosedCaptionFormat> ClosedCaptionFormats { get; } = new();

  public Option<ClosedCaptionFormat>? SelectedClosedCaptionFormat
  {
    get => _selectedClosedCaptionFormat;
    set
    {
      if (!this.Notifier.SetProperty(ref _selectedClosedCaptionFormat, value, out var oldValue)) return;

      foreach (var item in ClosedCaptionFormats.WhereNotNull()) item.IsSelected = item.Value == value?.Value;
      OnPropertyChanged(nameof(SelectedClosedCaptionFormat));
    }
  }

  public Options<VideoSeparationMethod> VideoSeparationMethods { get; } = new();

  public Option<VideoSeparationMethod>? SelectedVideoSeparationMethod
  {
    get => _selectedExportSplitMethod;
    set
    {
      if (!this.Notifier.SetProperty(ref _selectedExportSplitMethod, value, out var oldValue)) return;

      foreach (var item in VideoSeparationMethods.WhereNotNull())
        item.IsSelected = item.Value == value?.Value;
      OnPropertyChanged(nameof(SelectedVideoSeparationMethod));
    }
  }

  public bool SaveAsSeparateFiles
  {
    get => _saveAsSeparateFiles;
    set => this.Notifier.SetProperty(ref _saveAsSeparateFiles, value);
  }

  public bool UseHighlighterColors
  {
    get => _useHighlighterColors;
    set => this.Notifier.SetProperty(ref _useHighlighterColors, value);
  }

  public bool IncludeClosedCaptions
  {
    get => _includeClosedCaptions;
    set => this.Notifier.SetProperty(ref _includeClosedCaptions, value);
  }

  public bool IncludeScrollingText
  {
    get => _includeScrollingText;
    set
    {
      // Turning scrolling text on forces scaled output and also clears CanExportOriginalSize, so
      // both are announced even when this flag itself did not change.
      var changed = this.Notifier.SetProperty(ref _includeScrollingText, value, out _, true);
      if (value) IsScaled = true;
      OnPropertyChanged(nameof(CanExportOriginalSize));
      OnPropertyChanged(nameof(IsScaled));
      if (changed) OnPropertyChanged(nameof(IncludeScrollingText));
    }
  }

  public bool IncludeLinkedDocs
  {
    get => _includeLinkedDocs;
    set
    {
      var changed = this.Notifier.SetProperty(ref _includeLinkedDocs, value, out _, true);
      // Linked documents force scaled output, but CanExportOriginalSize does not depend on this
      // flag, so it is not re-announced.
      if (value) IsScaled = true;
      if (changed) OnPropertyChanged(nameof(IncludeLinkedDocs));
    }
  }

  public bool HasDesignations
  {
    get => _hasDesignations;
    set => this.Notifier.SetProperty(ref _hasDesignations, value);
  }

  public bool HasDesignationsAndLinkedDocsAreAllowed => HasDesignations && ViewModelContext.AppSettings.Designations.EnableDocumentLinks;

  public bool IsOriginalSize
  {
    get => !IsScaled;
    set => IsScaled = !value;
  }

  /// <summary>
  /// For example, with raw video found and scrolling text off this is true; turning scrolling text
  /// on makes it false.
  /// </summary>
  public bool CanExportOriginalSize => HasAnyRawVideo && !IncludeScrollingText;

  public bool HasAnyRawVideo
  {
    get => _hasAnyRawVideo;
    set
    {
      var changed = this.Notifier.SetProperty(ref _hasAnyRawVideo, value, out _, true);
      // No raw video leaves nothing to export at source size, so scaled output is forced; the
      // failed background check also lands here.
      if (!value) IsScaled = true;

      OnPropertyChanged(nameof(CanExportOriginalSize));
      OnPropertyChanged(nameof(IsScaled));
      if (changed) OnPropertyChanged(nameof(HasAnyRawVideo));
    }
  }

  public bool IsScaled
  {
    get => _isScaled;
    set
    {
      // IsOriginalSize is derived from this field, so it is announced on every set.
      var changed = this.Notifier.SetProperty(ref _isScaled, value, out _, true);
      OnPropertyChanged(nameof(IsOriginalSize));
      if (changed) OnPropertyChanged(nameof(IsScaled));
    }
  }
  #endregion

  #region Opening Methods
  public VideoExportViewModel(
    ICaseContext caseContext,
    IMediaContext mediaContext,
    IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
  {
    DisplayName = "Export Video";
    _avProbe = mediaContext.AudiovisualProbe;

    // Order matters: OnViewAppearing uses index 1 (720p) as the default resolution.
    var resolutions = new[] {
      Option.Create("1080p", 1080),
      Option.Create("720p", 720),
      Option.Create("480p", 480),
      Option.Create("360p", 360)
    }.AsReadOnlyArray();

    Resolutions.SetItems(resolutions);

    // Index 0 (by clip) is the fallback choice; index 1 is removed in OnViewAppearing when the
    // records are plain clips.
    var methods = new[] {
      Option.Create("By individual clip", VideoSeparationMethod.ByRecord, true),
      Option.Create("By auto-advance group", VideoSeparationMethod.ByAutoAdvanceGroup)
    }.AsReadOnlyArray();

    VideoSeparationMethods.SetItems(methods);
  }

  protected override void UpdateOptions(bool resetFormats)
  {
    YesOkCaption = "Begin Export";

    if (resetFormats)
    {
      var encoder = ViewModelContext.AppSettings.Audiovisuals.EncoderSettings;
      var formats = encoder?.EncodingParameterOptions.ReadOnly;

      if (formats != null)
      {
        Formats.SetItems(formats);
      }

      // Picks the option whose format, audio encoding and video encoding all match the current
      // encoder parameters, otherwise the first new format.
      SelectedFormat = Formats.FirstOrDefault(f =>
        f?.Value?.Format == encoder?.EncodingParameters?.Format &&
        f?.Value?.AudioEncoding == encoder?.EncodingParameters?.AudioEncoding &&
        f?.Value?.VideoEncoding == encoder?.EncodingParameters?.VideoEncoding) ??
          formats?.FirstOrDefault();

      var formatArray = new[] {
        Option.Create("WebVTT", ClosedCaptionFormat.WebVTT),
        Option.Create("SubRip (SRT)", ClosedCaptionFormat.SRT),
        Option.Create("SMI", ClosedCaptionFormat.SAMI)
      }.AsReadOnlyArray();

      ClosedCaptionFormats.SetItems(formatArray);
      // Stays null if the saved format has no option; OnYesResult then keeps the saved value.
      SelectedClosedCaptionFormat = ClosedCaptionFormats.FirstOrDefault(f => f?.Value == Settings.ClosedCaptionFormat);

      // The dialog is disabled while the records are probed; IsEnabled is restored after the
      // try/catch, so it returns on both success and failure, and a failure counts as no raw
      // video.
      Task.Run(async () =>
      {
        try
        {
          IsEnabled = false;
          var hasAnyRawVideo = await CaseContext.Repository.Read(r => HasAnyRawVideoInternal(r));
          HasAnyRawVideo = hasAnyRawVideo;
        }
        catch (Exception e)
        {
          HasAnyRawVideo = false;
          Log.Handle(e, LogAspect.IO_Export);
        }

        IsEnabled = true;
      })
      .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
  }

  protected override async Task OnYesResult()
  {
    await base.OnYesResult();

    // Runs after the base confirmation handling, then copies each choice into the saved export
    // settings.
    Settings.UseHighlighterColorForClosedCaptions = UseHighlighterColors;
    Settings.IncludeClosedCaptionsInVideo = IncludeClosedCaptions;
    Settings.ClosedCaptionFormat = SelectedClosedCaptionFormat?.Value ?? Settings.ClosedCaptionFormat;

    // Not saving separate files is stored as None; otherwise the selected method is stored, or the
    // saved one is kept if nothing is selected.
    if (SaveAsSeparateFiles)
    {
      Settings.VideoSeparationMethod = SelectedVideoSeparationMethod?.Value ?? Settings.VideoSeparationMethod;
    }
    else
    {
      Settings.VideoSeparationMethod = VideoSeparationMethod.None;
    }

    // Designation options are persisted only when the records had designations, so exporting plain
    // clips leaves the saved values untouched.
    if (HasDesignations)
    {
      Settings.IncludeDesignationTextInVideoExport = IncludeScrollingText;
      Settings.IncludeDesignationLinksInVideoExport = IncludeLinkedDocs;
    }

    // The selected format is copied into the shared encoder parameters; VideoMaxLines null means
    // source size, which OnViewAppearing reads back. Example: scaled with 480p gives 480; scaled
    // with no resolution selected gives 720.
    var parameters = ViewModelContext.AppSettings.Audiovisuals.EncoderSettings?.EncodingParameters;
    if (parameters != null)
    {
      SelectedFormat?.Value?.CopyTo(parameters);

      if (IsScaled) parameters.VideoMaxLines = SelectedResolution?.Value ?? 720;
      else parameters.VideoMaxLines = null;
    }
  }

  protected override void OnViewAppearing()
  {
    UseHighlighterColors = Settings.UseHighlighterColorForClosedCaptions;
    IncludeClosedCaptions = Settings.IncludeClosedCaptionsInVideo;

    // A saved None maps to separate files off, with the first method preselected in case the user
    // turns separate files on.
    if (Settings.VideoSeparationMethod == VideoSeparationMethod.None)
    {
      SelectedVideoSeparationMethod = VideoSeparationMethods[0];
      SaveAsSeparateFiles = false;
    }
    else
    {
      SaveAsSeparateFiles = true;
      SelectedVideoSeparationMethod = VideoSeparationMethods.FirstOrDefault(m => Settings.VideoSeparationMethod == m?.Value) ?? VideoSeparationMethods[0];
    }

    var encoding = ViewModelContext.AppSettings.Audiovisuals.EncoderSettings;
    var maxLinesScale = encoding?.EncodingParameters.VideoMaxLines;

    // Null max lines means source size; 720p is still preselected for when the user switches to
    // scaled.
    if (maxLinesScale == null)
    {
      IsScaled = false;
      SelectedResolution = Resolutions[1];
    }
    else
    {
      IsScaled = true;
      SelectedResolution = Resolutions.FirstOrDefault(r => r?.Value == maxLinesScale) ?? Resolutions[1];
    }

    var hasDesignation = Records.Any(r => r?.GetAttachmentOrSelf() is Designation);
    var hasDesignationScript = Records.Any(r => r?.GetAttachmentOrSelf() is DesignationScript);
    var hasMediaScript = Records.Any(r => r?.GetAttachmentOrSelf() is MediaScript);
    // Designations count also when a media script record has a designation among its children.
    var hasScript = hasDesignationScript | hasDesignation || Records.OfType<MediaScript>().Any(m => m.Children.Any(c => c?.GetAttachmentOrSelf() is Designation));

    HasDesignations = hasScript;

    if (hasScript)
    {
      // Enabling either of these forces IsScaled on, overriding the size just read from the
      // encoder settings.
      IncludeScrollingText = Settings.IncludeDesignationTextInVideoExport;
      IncludeLinkedDocs = Settings.IncludeDesignationLinksInVideoExport;
    }
    else
    {
      // Without designations, closed captions are turned off regardless of the saved setting.
      IncludeClosedCaptions = false;
    }

    if (hasDesignationScript) HelpTopicParameter.Topic = HelpTopic.ExportDesignationScripts;
    else if (hasMediaScript) HelpTopicParameter.Topic = HelpTopic.ExportMediaScripts;
    else
    {
      HelpTopicParameter.Topic = HelpTopic.ExportClips;
      // Plain clip exports have no auto-advance groups, so only the by-clip method remains.
      VideoSeparationMethods.RemoveAt(1);
    }

    base.OnViewAppearing();
    // UpdateOptions(true) runs after the selections above; its background check may later force
    // IsScaled on even if the saved settings chose source size.
    UpdateOptions(true);
    Commands.ShowHelpTopic.Invalidate();
  }

  /// <summary>
  /// Returns true only if every record resolves to a script, clip or segment, every script scene is
  /// attached to a clip or segment, no Clip has shared annotations or its own media file, and at
  /// least one involved segment has a found media file with motion video. Example: a single clip
  /// whose parent segment has a video file passes each check and returns true.
  /// </summary>
  private async Task<bool> HasAnyRawVideoInternal(IRepositoryReadContext repo)
  {
    var videoClips = new List<IClipRecord>();
    var videoSegments = new List<ISegmentRecord>();

    var scripts = Records
      .Select(i => i.GetAttachmentOrSelf() as IScriptRecord).WhereNotNull().ToArray();

    foreach (var s in scripts)
    {
      // Children are loaded from the repository before being inspected; the first scene attached
      // to anything other than a clip or segment ends the check with false.
      await s.LoadChildren(repo);
      if (s.Children.ReadOnly.Select(c => (c as ISceneRecord)?.Attachment)
        .Where(c => !c.IsOfAnyType<IClipRecord, ISegmentRecord>()).Any()) return false;

      var clips = s.Children.ReadOnly.Select(c => (c as ISceneRecord)?.Attachment as IClipRecord).WhereNotNull().DistinctByEquivalence();
      videoClips.AddRange(clips);

      var segments = s.Children.ReadOnly.Select(c => (c as ISceneRecord)?.Attachment as ISegmentRecord).WhereNotNull().ToArray().DistinctByEquivalence();
      videoSegments.AddRange(segments);
    }

    // Top-level records are checked only after every script's children have been loaded and
    // checked.
    if (Records.Select(c => c.GetAttachmentOrSelf()).Where(c => !c.IsOfAnyType<IScriptRecord, IClipRecord, ISegmentRecord>()).Any()) return false;
    var interstitialClips = Records.Select(i => i.GetAttachmentOrSelf() as IClipRecord).WhereNotNull().DistinctByEquivalence();
    videoClips.AddRange(interstitialClips);

    // A Clip with shared annotations or its own media file makes the whole export non-raw.
    if (videoClips.OfType<Clip>().Any(c => c.HasSharedAnnotations() || c.TryFindExistingMediaPath(out _))) return false;

    var interstitialSegments = Records.Select(i => i.GetAttachmentOrSelf() as ISegmentRecord).WhereNotNull().DistinctByEquivalence();
    videoSegments.AddRange(interstitialSegments);

    // Segments are the parents of the collected clips plus segments found directly, deduplicated;
    // the first with an existing file that has motion video returns true.
    var allSegments = videoClips.Select(c => c.Parent as ISegmentRecord).WhereNotNull().Concat(videoSegments).DistinctByEquivalence().ToReadOnly();
    foreach (var seg in allSegments)
    {
      if (seg.TryFindExistingMediaPath(out var mediaPath))
      {
        if (_avProbe.GetMediaInfo(mediaPath).HasMotionVideo()) return true;
      }
    }

    // Reached when no segment has a found file with motion video, including when there are no
    // segments at all.
    return false;
  }

  #endregion
}
