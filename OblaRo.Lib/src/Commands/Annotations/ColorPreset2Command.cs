/*
 * Command for color preset slot 2. The base class names it "Set Color #2" and, when run, makes
 * preset 2 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset2Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset2Command ) )]
public class ColorPreset2Command : ColorPresetCommandBase, IColorPreset2Command
{

    public ColorPreset2Command( ICommandContext commandContext) : base(2, commandContext)
    {
    }
}
