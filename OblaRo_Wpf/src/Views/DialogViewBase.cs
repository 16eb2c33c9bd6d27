/*
 * Modal MvvmCross dialog windows. The two-parameter base sets up the window chrome and closes the
 * view model with a result of type TResult. The one-parameter form fixes TResult to DialogResult
 * and maps the Yes, No and Cancel button handlers to matching results.
 */
using System.Windows;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
    [MvxWindowPresentation(Modal = true)]
    public partial class DialogViewBase<TViewModel> : DialogViewBase<TViewModel, DialogResult>
        where TViewModel : class, IDialogViewModel
    {
        /// <summary>
        /// The three handlers are virtual, so a subclass can change what a button returns or check
        /// input before calling CloseVM.
        /// </summary>
        protected virtual void HandleYesClick(object sender, RoutedEventArgs e)
        {
            CloseVM(OblaRo.DialogResult.Yes);
        }

        protected virtual void HandleNoClick(object sender, RoutedEventArgs e)
        {
            CloseVM(OblaRo.DialogResult.No);
        }

        protected virtual void HandleCancelClick(object sender, RoutedEventArgs e)
        {
            CloseVM(OblaRo.DialogResult.Cancel);
        }
    }

    /// <summary>
    /// TResult is limited to value types, such as the DialogResult enum used by the one-parameter
    /// form.
    /// </summary>
    [MvxWindowPresentation(Modal = true)]
    public class DialogViewBase<TViewModel, TResult> : WindowViewBase<TViewModel>
        where TViewModel : class, IDialogViewModel<TResult>
        where TResult : struct
    {
        /// <summary>
        /// Sets ShowCloseButton, ShowMinButton and ShowMaxRestoreButton to false, keeps the dialog
        /// out of the taskbar and centers it on its owner window.
        /// </summary>
        public DialogViewBase() : base()
        {
            ShowCloseButton = false;
            ShowMinButton = false;
            ShowMaxRestoreButton = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Closes the view model with the given result; the view closes with it.
        /// </summary>
        protected void CloseVM(TResult result)
        {
            // The `?.` skips the whole chain, HandleFaulted included, when no view model is
            // attached. The returned task is not awaited.
            ViewModel?.TryClose(result).HandleFaulted();
        }
    }
}
