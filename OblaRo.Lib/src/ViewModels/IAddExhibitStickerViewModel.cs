/*
 * Defines the dialog contract for adding exhibit stickers: an MvvmCross dialog that returns a
 * DialogResult and supplies OK/Cancel and Yes/No/Cancel captions. It gives the resulting sticker
 * settings, a custom template and the placements to use.
 */
using MvvmCross.ViewModels;
using OblaRo.Devices;
using OblaRo.Services;
using OblaRo.Settings;
using System.Collections.Generic;
using System.ComponentModel;
namespace OblaRo.ViewModels;
public interface IAddExhibitStickerViewModel : IDialogViewModel, IDialogViewModel<DialogResult>, IWindowViewModel, ICloseableViewModel, IViewModel, IObservableObject, IEquivalence, INotify, INotifyPropertyChanged, IMvxViewModel, ICanUndo, IHasDisplay, IMvxViewModelResult<DialogResult>, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig {
  ExhibitStickerSettings GetStickerSettings();
  ExhibitStickerSettings CustomTemplateSettings { get; }
  List<ExhibitStickerPlacement> Placements { get; }
  /// <summary>
  /// Each apply-to-all flag below is a separate settable boolean, one for each sticker property.
  /// </summary>
  bool AreFieldsApplyToAll { get; set; }
  bool IsSelectedColorApplyToAll { get; set; }
  bool IsStrokeThicknessApplyToAll { get; set; }
  bool IsCornerRadiusApplyToAll { get; set; }
  bool IsScaleApplyToAll { get; set; }
  bool CanDeleteAllStickers { get; set; }
}
