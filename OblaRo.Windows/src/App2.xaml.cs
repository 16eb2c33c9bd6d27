using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using OblaRo.Windows.Extensions;

namespace OblaRo.Windows {
    public partial class App2 : MainApp {
        private const string UniqueEventName = "{C42A6BFD-9197-4249-864C-3CFD178B2A21}";
        private const string UniqueMutexName = "{DA210B9E-4A69-47FA-B588-98E93D6C66E7}";
        
        //this mutex is the one used, and it's lifetime is as the app's lifetime
        private EventWaitHandle _eventWaitHandle;
        private Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e) {
            // With -m no mutex is created, so this copy neither blocks nor signals others.
            bool isMaintenance = e.Args.Contains("-m");

            if (!isMaintenance && !IsOnlyInstance()) {
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        private bool IsOnlyInstance() {
            bool firstInstance;
            // Kept in a field so the named mutex stays open for the app's lifetime. firstInstance
            // is false when another copy already holds this name.
            _mutex = new Mutex(true, UniqueMutexName, out firstInstance);
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            if (!firstInstance) {
                //this event is used in order to bring the already launched instance window to front. See the thread below.
                _eventWaitHandle.Set();
                return false;
            }

            //this thread wait until a new instance signals the event that is already launched and activate the main window
            var thread = new Thread(
                () => {
                    // Runs on a background thread, so it never keeps the process alive. Activate
                    // is queued to the UI thread, and MainWindow may still be null.
                    while(_eventWaitHandle.WaitOne())
                        Dispatcher.InvokeAsync(() => MainWindow?.Activate()).HandleFaulted(LogAspect.UserInterface);
                }) {IsBackground = true};

            thread.Start();
            return true;
        }
    }
}
