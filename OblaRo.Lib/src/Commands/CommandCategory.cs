namespace OblaRo.Commands;

/// <summary>
/// The group a command is listed under, for example in the keyboard preferences.
/// </summary>
public enum CommandCategory
{
    General,
    Media,
    Presentation,
    Annotation,
    Playback,
    Designations
}
