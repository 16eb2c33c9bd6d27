/*
 * Command for color preset slot 8. The base class names it "Set Color #8" and, when run, makes
 * preset 8 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset8Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset8Command ) )]
public class ColorPreset8Command : ColorPresetCommandBase, IColorPreset8Command
{

    public ColorPreset8Command( ICommandContext commandContext) : base(8, commandContext)
    {
    }
}
