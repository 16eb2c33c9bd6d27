/*
 * Settings for a key capture prompt: caption, placeholder, starting text, an optional regex filter
 * and a presentation feedback flag.
 */
using System.Text.RegularExpressions;

namespace OblaRo.Services;

public class KeyHookCaptureOptions
{
    public string? Caption { get; set; }
    public string? Placeholder { get; set; }
    public string? InitialValue { get; set; }
    public Regex? Filter { get; set; }
    public bool HideFeedbackInPresentation { get; set; }
}
