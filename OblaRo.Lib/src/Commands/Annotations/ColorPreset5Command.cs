/*
 * Command for color preset slot 5. The base class names it "Set Color #5" and, when run, makes
 * preset 5 the active tool color.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IColorPreset5Command : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IColorPreset5Command ) )]
public class ColorPreset5Command : ColorPresetCommandBase, IColorPreset5Command
{

    public ColorPreset5Command( ICommandContext commandContext) : base(5, commandContext)
    {
    }
}
