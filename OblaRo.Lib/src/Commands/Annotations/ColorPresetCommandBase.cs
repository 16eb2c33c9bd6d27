/*
 * Gives the numbered color preset commands their shared behaviour. Each subclass passes in a slot
 * index, which sets both the display name and which color preset becomes the active tool color.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using Humanizer;
using Humanizer.Inflections;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public abstract class ColorPresetCommandBase : PresentationCommandBase, IColorPresetCommandBase
{
	protected ColorPresetCommandBase( int presetIndex, ICommandContext commandContext ) : base( commandContext )
	{
		this.Preset = presetIndex;
		this.DisplayName = "Set Color #" + this.Preset;
		this.Category = CommandCategory.Annotation;
	}

    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // The preset is looked up each time the command runs, so later edits to ColorPresets are
        // picked up. For example, Preset 3 copies whatever ColorPresets[3] holds at that moment.
        CommandContext.AppSettings.Presentation.ToolSettings.ActiveToolColor = CommandContext.AppSettings.Presentation.ColorPresets[ this.Preset ];
        return Task.FromResult( CommandResult.Completed );
    }


    public int Preset { get; }
}
