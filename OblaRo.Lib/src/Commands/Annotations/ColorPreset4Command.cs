/*
 * Command for color preset slot 4. The base class names it "Set Color #4" and, when run, makes
 * preset 4 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset4Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset4Command ) )]
public class ColorPreset4Command : ColorPresetCommandBase, IColorPreset4Command
{

    public ColorPreset4Command( ICommandContext commandContext) : base(4, commandContext)
    {
    }
}
