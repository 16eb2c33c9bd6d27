/*
 * A dialog view model for one media optimization run, letting the user keep the original size or
 * scale to one of four resolutions. The caller sets OptimizerParameters, and each time the view
 * appears the dialog resets its choices, then picks the title and help topic from the parameter
 * type. IsScaled and IsOriginalSize share one field, so they are two views of a single choice.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Media.Transcripts;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IOptimizeMediaViewModel))]
public class OptimizeMediaViewModel : DialogViewModelBase, IOptimizeMediaViewModel {

  #region Initialization

  public OptimizeMediaViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
    DisplayName = "Optimize Media";

    // Order matters: index 1 (720p) is the default picked in OnViewAppearing.
    Resolutions.SetItems(ReadOnlyArray.Create<Option<int>?>(
      Option.Create("1080p", 1080),
        Option.Create("720p", 720),
        Option.Create("480p", 480),
        Option.Create("360p", 360)
      ));
  }

  #endregion
  #region View Event Handling

  /// <summary>
  /// Scaling and resolution are reset on every appearance, so choices from an earlier run are not
  /// kept.
  /// </summary>
  protected override void OnViewAppearing() {
    IsScaled = false;
    SelectedResolution = Resolutions[1];

    // OptimizerParameters must be set before the view appears, since these checks read it; when it
    // is null, every check is false and the generic title with no help topic is used.
    if (IsVideo) {
      HelpTopicParameter.Topic = HelpTopic.OptimizeVideo;
      DisplayName = "Optimize Video";
    } else if (IsAudio) {
      HelpTopicParameter.Topic = HelpTopic.OptimizeVideo;
      DisplayName = "Optimize Audio";
    } else if (IsPdf) {
      HelpTopicParameter.Topic = HelpTopic.OptimizePdfs;
      DisplayName = "Optimize PDF";
    } else {
      HelpTopicParameter.Topic = HelpTopic.None;
      DisplayName = "Optimize Media";
    }

    // The base call runs last, after the title and help topic for this appearance are already set.
    base.OnViewAppearing();
  }

  #endregion
  #region Bindable Properties

  public Options<int> Resolutions { get; } = new Options<int>();

  public IMediaOptimizerParameters? OptimizerParameters { get; set; }

  public bool IsAudiovisual
    => OptimizerParameters is AudiovisualOptimizerParameters;

  /// <summary>
  /// Video means any audiovisual format other than Mpeg4Audio, so an audiovisual parameter is
  /// always exactly one of video or audio.
  /// </summary>
  public bool IsVideo
    => OptimizerParameters is AudiovisualOptimizerParameters { Format: not AudiovisualFileFormat.Mpeg4Audio };

  public bool IsAudio
    => OptimizerParameters is AudiovisualOptimizerParameters { Format: AudiovisualFileFormat.Mpeg4Audio };

  public bool IsPdf
    => OptimizerParameters is PdfOptimizerParameters;

  public Option<int> SelectedResolution {
    get => _selectedResolution;
    set {
      if (!Notifier.SetProperty(ref _selectedResolution, value, out _, false, nameof(SelectedResolution)))
        return;

      OnPropertyChanged(nameof(SelectedResolution));
    }
  }

  /// <summary>
  /// Setting this to false stores true in IsScaled, which raises both notifications.
  /// </summary>
  public bool IsOriginalSize {
    get => !_isScaled;
    set => IsScaled = !value;
  }

  public bool IsScaled {
    get => _isScaled;
    set {
      // IsOriginalSize is notified even when nothing changed, keeping the paired radio options in
      // sync.
      var wasChanged = Notifier.SetProperty(ref _isScaled, value, out _, true, nameof(IsScaled));

      OnPropertyChanged(nameof(IsOriginalSize));

      if (!wasChanged)
        return;

      OnPropertyChanged(nameof(IsScaled));
    }
  }

  /// <summary>
  /// The initial OptimizePdfs topic is replaced each time the view appears.
  /// </summary>
  public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new ShowHelpTopicCommandParameter {
    Topic = HelpTopic.OptimizePdfs
  };

  #endregion
  #region Fields

  bool _isScaled;
  Option<int>? _selectedResolution;

  #endregion
}
