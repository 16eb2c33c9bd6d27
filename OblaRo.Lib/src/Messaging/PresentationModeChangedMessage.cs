/*
 * Carries the current and previous presentation modes, so receivers can compare them without
 * keeping track of the earlier mode themselves.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Messaging;

public class PresentationModeChangedMessage : PresentationMessage
{
    public PresentationModeChangedMessage(PresentationMode current, PresentationMode previous)
    {
        CurrentMode = current;
        PreviousMode = previous;
    }

    public PresentationMode CurrentMode { get; }
    public PresentationMode PreviousMode { get; }
}
