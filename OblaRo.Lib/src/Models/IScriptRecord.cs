namespace OblaRo.Models;

/// <summary>
/// Represents a source script, such as a deposition or trial script; its children are its scenes.
/// </summary>
public interface IScriptRecord : IL1Media
{
}
