/*
 * Command for color preset slot 0. The base class names it "Set Color #0" and, when run, makes
 * preset 0 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset0Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset0Command ) )]
public class ColorPreset0Command : ColorPresetCommandBase, IColorPreset0Command
{

    public ColorPreset0Command( ICommandContext commandContext) : base(0, commandContext)
    {
    }
}
