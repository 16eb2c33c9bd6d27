namespace OblaRo.Transcripts;

/// <summary>
/// Specifies whether the prompt UI should be shown to the user. Prompting is
/// considered optional & reserved for advanced workflows.
/// </summary>
public enum ShowUserPrompt
{
    /// <summary>
    /// Show the prompt UI only when there are multiple options and the user has
    /// not yet chosen an option.
    /// </summary>
    IfNeeded,

    /// <summary>
    /// Always prompt the user to chose, even if there is only one option. Show
    /// the prompt UI and overwrite any previous choices for the request.
    /// </summary>
    Always,

    /// <summary>
    /// Never prompt the user. The first option will be used if not previously
    /// set by the user.
    /// </summary>
    Never
}
