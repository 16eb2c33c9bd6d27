/*
 * Command for color preset slot 6. The base class names it "Set Color #6" and, when run, makes
 * preset 6 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset6Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset6Command ) )]
public class ColorPreset6Command : ColorPresetCommandBase, IColorPreset6Command
{

    public ColorPreset6Command( ICommandContext commandContext) : base(6, commandContext)
    {
    }
}
