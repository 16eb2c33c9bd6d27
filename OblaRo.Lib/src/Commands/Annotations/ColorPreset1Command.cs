/*
 * Command for color preset slot 1. The base class names it "Set Color #1" and, when run, makes
 * preset 1 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset1Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset1Command ) )]
public class ColorPreset1Command : ColorPresetCommandBase, IColorPreset1Command
{

    public ColorPreset1Command( ICommandContext commandContext) : base(1, commandContext)
    {
    }
}
