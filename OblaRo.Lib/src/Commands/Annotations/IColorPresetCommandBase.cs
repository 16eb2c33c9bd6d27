/*
 * Declares a command contract that adds a single integer Preset to the ICommand members.
 */
using OblaRo.Drawing;

namespace OblaRo.Commands.Annotations;

//--------------------------------------------------------------------------------------------------------------------------
/// <inheritdoc cref="ICommandBase" />

public interface IColorPresetCommandBase : ICommand
{
    int Preset { get; }
}
