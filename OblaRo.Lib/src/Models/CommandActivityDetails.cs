/*
 * Details for a command execution: the command name, its hotkey and how long it ran in seconds.
 * The activity code is always CommandExecution.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class CommandActivityDetails : ActivityDetails<CommandActivityDetails>
{
    #region Methods

    /// <summary>
    /// Command "Save" with Hotkey "Ctrl+S" gives "Save (Ctrl+S)". A null Hotkey leaves empty
    /// parentheses: "Save ()".
    /// </summary>
    public override string GetSummary()
        => $"{Command} ({Hotkey})";

    public override CaseActivityType GetActivityCode()
        => CaseActivityType.CommandExecution;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<CommandActivityDetails>()
            .Add(nameof(Command), r => r.Command, (r, v) => r.Command = v)
            .Add(nameof(Hotkey), r => r.Hotkey, (r, v) => r.Hotkey = v)
            .Add<float>(nameof(ExecutionDurationSeconds), r => r.ExecutionDurationSeconds, (r, v) => r.ExecutionDurationSeconds = v);
    }
    #endregion Methods

    #region Properties

    public string Hotkey { get; set; }

    public float ExecutionDurationSeconds { get; set; }

    public string Command { get; set; } = string.Empty;

    #endregion Properties
}
