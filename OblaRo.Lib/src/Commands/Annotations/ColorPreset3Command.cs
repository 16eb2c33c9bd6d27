/*
 * Command for color preset slot 3. The base class names it "Set Color #3" and, when run, makes
 * preset 3 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset3Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset3Command ) )]
public class ColorPreset3Command : ColorPresetCommandBase, IColorPreset3Command
{

    public ColorPreset3Command( ICommandContext commandContext) : base(3, commandContext)
    {
    }
}
