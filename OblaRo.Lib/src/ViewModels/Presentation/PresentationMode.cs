/*
 * Three presentation states: not presenting, off air, on air.
 */
namespace OblaRo.ViewModels.Presentation;

public enum PresentationMode
{
    NotPresenting,
    OffAir,
    OnAir
}
