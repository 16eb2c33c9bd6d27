/*
 * A keyboard hook that can be bound and unbound and raises HotkeyUnhandled. It also runs a capture
 * session that BeginCapture starts and EndCapture or CancelCapture ends, with capture state
 * exposed as properties.
 */
using System;

namespace OblaRo.Services
{
    public interface IKeyHookService : IObservableObject
    {
        event EventHandler<HotkeyEventArgs> HotkeyUnhandled;

        void Bind();

        void Unbind();

        void BeginCapture(KeyHookCaptureComplete callback, KeyHookCaptureOptions options = null);

        string EndCapture();

        void CancelCapture();

        string Captured { get; }

        string CaptureLabel { get; }

        string CapturePlaceholder { get; }

        bool IsCapturing { get; }

        bool IsCapturingForPresentation { get; }
    }
}
