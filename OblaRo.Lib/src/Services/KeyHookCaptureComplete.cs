/*
 * The callback that BeginCapture takes, receiving the captured key string.
 */
namespace OblaRo.Services
{
    public delegate void KeyHookCaptureComplete(string capture);
}
