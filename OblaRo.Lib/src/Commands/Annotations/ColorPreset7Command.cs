/*
 * Command for color preset slot 7. The base class names it "Set Color #7" and, when run, makes
 * preset 7 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset7Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset7Command ) )]
public class ColorPreset7Command : ColorPresetCommandBase, IColorPreset7Command
{

    public ColorPreset7Command( ICommandContext commandContext) : base(7, commandContext)
    {
    }
}
