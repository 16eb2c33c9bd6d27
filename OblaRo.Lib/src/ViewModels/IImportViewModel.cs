/*
 * Defines the dialog contract for an import: an MvvmCross dialog that returns a DialogResult,
 * whose format, source paths and parent record can all be set.
 */
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using System.ComponentModel;
namespace OblaRo.ViewModels;
public interface IImportViewModel : IDialogViewModel, IDialogViewModel<DialogResult>, IWindowViewModel, ICloseableViewModel, IViewModel, IObservableObject, IEquivalence, INotify, INotifyPropertyChanged, IMvxViewModel, ICanUndo, IHasDisplay, IMvxViewModelResult<DialogResult>, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig {
  ImportFormat Format { get; set; }
  /// <summary>
  /// The array itself is read-only, but the setter can replace the whole path list.
  /// </summary>
  IReadOnlyArray<string> Paths { get; set; }
  IParentRecord ImportParent { get; set; }
}
