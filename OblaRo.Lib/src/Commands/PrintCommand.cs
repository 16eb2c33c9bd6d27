/*
 * Prints the selected media or, if none are printable, the selected notebooks. Execution gathers
 * the records, builds a dialog view model from them and the case, and lets it produce a print
 * session. It then hands that session and the execution status to the print service. An empty
 * selection or a cancelled dialog ends without printing.
 */
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.ViewModels.Printing;
using OblaRo.Threading;

namespace OblaRo.Commands
{
    public interface IPrintCommand : ICommand<IRecordCommandParameter> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPrintCommand))]
    public class PrintCommand : RecordCommandBase, IPrintCommand
    {
        /// <summary>
        /// Builds the dialog from the records to print and the case they belong to.
        /// </summary>
        private readonly Func<IReadOnlyArray<ICaseRecord>, ICaseContext, IPrintDialogViewModel> _printModelFactory;
        private readonly IPrintService _printService;

        public PrintCommand(Func<IReadOnlyArray<ICaseRecord>, ICaseContext, IPrintDialogViewModel> printModelFactory, IPrintService printService, ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Print";
            _printModelFactory = printModelFactory;
            _printService = printService;

            IsLongRunning = true;
            HasResults = true;
        }

        protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
        {
            return GetRecordsToPrint(param).Any();
        }

        protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
        {
            var records = GetRecordsToPrint(param);
            if (records.None())
            {
                return CommandResult.Cancelled;
            }

            var dialog = _printModelFactory(records, caseContext);

            if (await dialog.ShowDialog() != DialogResult.Yes)
            {
                return CommandResult.Cancelled;
            }

            var session = dialog.Session;
            // A confirmed dialog is expected to supply a session; Guard.ThrowUnexpected handles a
            // missing one, and the return after it cancels if it does not throw.
            if (session == null)
            {
                Guard.ThrowUnexpected(nameof(ExecuteOverride));
                return CommandResult.Cancelled;
            }

            // The logged count is the number of records, worded by Humanizer, e.g. 1 page or 3
            // pages; it does not count pages inside documents.
            Log.Info($"Sending {"page".ToQuantity(records.Count)} to {session.Printer.Name}.", LogAspect.Printing);
            await _printService.Print(session, status);

            return CommandResult.Completed;
        }

        private IReadOnlyArray<ICaseRecord> GetRecordsToPrint(IRecordCommandParameter param)
        {
            //Get search results
            var records = GetRecords<IMediaRecord>(param, false, true);

            // Only records of these media types are printable; records of any other type are
            // dropped.
            MediaType[] allowedTypes =
            {
                MediaType.Document, MediaType.Page, MediaType.Treatment, MediaType.Audiovisual,
                MediaType.AudiovisualSegment, MediaType.Clip,
                MediaType.DesignationScript, MediaType.DesignationScene,
                MediaType.TimelineScript, MediaType.TimelineScene,
                MediaType.MediaScript, MediaType.MediaScene
            };

            var filtered = records.Where(m => m.MediaType.EqualsAny(allowedTypes)).ToReadOnly();

            //Fall back to the selected notebooks
            if (filtered.Any())
            {
                return filtered;
            }

            // With no printable media, the selected notebooks are returned instead; if there are
            // none, the command is disabled.
            return GetRecords<Notebook>(param, false, true);
        }
    }
}
