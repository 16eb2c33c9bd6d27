/*
 * Command for color preset slot 9. The base class names it "Set Color #9" and, when run, makes
 * preset 9 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset9Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset9Command ) )]
public class ColorPreset9Command : ColorPresetCommandBase, IColorPreset9Command
{

    public ColorPreset9Command( ICommandContext commandContext) : base(9, commandContext)
    {
    }
}
