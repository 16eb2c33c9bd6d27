/*
 * Base classes for commands that act on selected records. Their availability is re-evaluated when
 * the record selection changes, and by default they are enabled only when the number of selected
 * records lies within the parameter's minimum and maximum. The extension supplies the bounds,
 * defaulting to 1 and int.MaxValue when no parameter is given.
 */
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands
{
    /// <summary>
    /// A command that acts on records (see <see cref="RecordCommandBase{TParameter}"/>).
    /// </summary>
    public interface IRecordCommand : ICommand { }

    public abstract class RecordCommandBase : RecordCommandBase<IRecordCommandParameter>
    {
        public RecordCommandBase(ICommandContext commandContext) : base(commandContext) { }
    }

    public abstract class RecordCommandBase<TParameter> : CaseScopedCommand<TParameter> where TParameter : class, IRecordCommandParameter
    {
        public RecordCommandBase(ICommandContext commandContext) : base(commandContext)
        {
            // Asks for availability to be re-evaluated whenever the record selection changes.
            InvalidatesWhen.RecordSelectionChanged = true;
        }

        protected override bool CanExecuteOverride(TParameter parameter, ICaseContext caseContext)
        {
            var records = GetRecords(parameter);
            if (parameter != null)
            {
                parameter.GetMinMaxCounts(out var min, out var max);
                return records.Count.IsBetween(min, max);
            }

            // Without a parameter, any non-empty selection enables the command.
            return records.Any();
        }
    }

    public static class RecordCommandParameterExtensions
    {
        public static void GetMinMaxCounts(this IRecordCommandParameter p, out int min, out int max)
        {
            // A null parameter yields 1 and int.MaxValue, which accepts any non-empty selection.
            min = p?.MinCount ?? 1;
            max = p?.MaxCount ?? int.MaxValue;
        }
    }
}
