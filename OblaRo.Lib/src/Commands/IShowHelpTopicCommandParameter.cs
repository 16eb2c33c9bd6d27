namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IShowHelpTopicCommand"/>.
/// </summary>

public interface IShowHelpTopicCommandParameter
{
    /// <summary>
    /// The help topic that the command opens.
    /// </summary>
    HelpTopic Topic { get; }
}
