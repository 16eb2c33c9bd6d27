/*
 * Forwards keyboard and focus events from the transcript-editing dialog to its view model. Keys
 * trigger page navigation or search, and focusing the go-to box selects its text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using MvvmCross;
using OblaRo.Media;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Extensions;

namespace OblaRo.Windows.Views.Designations
{
    /// <summary>
    /// Interaction logic for EditTranscriptTextView.xaml
    /// </summary>
    [OblaRo.ServiceRegistration]
    public partial class EditTranscriptTextView : EditTranscriptTextViewBase
    {
        public EditTranscriptTextView()
        {
            InitializeComponent();
        }

        private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return or Space runs GoToSelectedPage; e.Handled is left unset, so the key still
            // reaches the box.
            var charactersValid = (e.Key == Key.Return || e.Key == Key.Space);
            if (charactersValid)
            {
                ViewModel?.GoToSelectedPage();
            }
        }

        private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return starts FindNext, and the key is not marked handled.
            var charactersValid = (e.Key == Key.Return || e.Key == Key.Return);
            if (charactersValid)
            {
                ViewModel?.FindNext();
            }
        }

        /// <summary>
        /// The handler is async void, so the 100 ms wait happens after the focus event has
        /// returned, and SelectAll runs later.
        /// </summary>
        private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
        {
            await Task.Delay(100);

            (sender as TextBox)?.SelectAll();
        }
    }

    public abstract class EditTranscriptTextViewBase : DialogViewBase<IEditTranscriptTextViewModel> { }
}
