/*
 * Code-behind for the status bar view. It reports itself to UI automation as a status bar and
 * handles mouse and close events for the notifications toggle and notification center. Escape and
 * Enter in a text box go to the view model's key hook service. Text changes pulse an IsBlinking
 * property, raised through the view's own PropertyChanged event.
 */
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.Controls;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for StatusBarView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class StatusBarView : ViewBase<IStatusBarViewModel>, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public StatusBarView()
        {
            InitializeComponent();
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ViewAutomationPeer(this, AutomationControlType.StatusBar);
        }

        /// <summary>
        /// Marks every press inside the notification center as handled while it tunnels, so no
        /// bubbling MouseDown handler sees it.
        /// </summary>
        private void NoficationCenter_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void NotificationsToggle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // If the toggle is already on, this press turns it off and is marked handled, so the
            // button's own click does not switch it back on.
            if (NotificationsToggle.IsChecked.GetValueOrDefault())
            {
                NotificationsToggle.IsChecked = false;
                e.Handled = true;
            }
        }

        private void NotificationCenter_Closed(object sender, EventArgs e)
        {
            NotificationsToggle.IsChecked = false;
            // Closing the notification center always unchecks the toggle, but marks notifications
            // read only when a view model is attached.
            ViewModel?.MarkNotificationsRead();
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                viewModel.KeyHookService.CancelCapture();
            }
            else if (e.Key == Key.Enter)
            {
                viewModel.KeyHookService.EndCapture();
            }
        }

        private bool _isBlinking = false;
        public bool IsBlinking
        {
            get { return _isBlinking; }
            set
            {
                if (_isBlinking == value)
                {
                    return;
                }

                _isBlinking = value;
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(IsBlinking)));
            }
        }

        private DateTime _lastBlinkTime;
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var now = DateTime.Now;
            // Changes under 0.5 s apart only move the timestamp, so steady typing never blinks.
            // For example, with changes at 0, 0.3 and 0.6 s, only the first blinks.
            if (now - _lastBlinkTime < TimeSpan.FromSeconds(0.5))
            {
                _lastBlinkTime = now;
                return;
            }

            _lastBlinkTime = now;
            // Setting true then false raises PropertyChanged twice, giving bindings a short pulse
            // while the value ends false.
            IsBlinking = true;
            IsBlinking = false;
        }
    }
}
