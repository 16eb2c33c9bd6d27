/*
 * Describes one problem media record shown in a canvas's problem list. It holds the record, its
 * label, an optional file path and a message chosen from the MediaProblem kind. Its two actions
 * remove entries from the owner's ProblemMedia list: one removes this entry and runs the optimize
 * command on the record, the other disables auto-optimizing slow documents.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Services;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    public class ProblemMediaViewModel : ViewModelBase
    {
        private string _path;
        private IMediaRecord _record;
        private string _label;
        private bool _hasPath;

        public ProblemMediaViewModel(IMediaRecord record, string path, MediaProblem problem, CanvasViewModel owner)
            : base(owner.ViewModelContext)
        {
            Owner = owner;
            Message = GetMessage(problem);
            _label = record.GetLabel();
            _record = record;
            Problem = problem;

            // HasPath becomes true only when a path is supplied; a null path leaves both fields at
            // their defaults.
            if (path is not null)
            {
                _path = path;
                _hasPath = true;
            }
        }

        public async Task OptimizePdf()
        {
            // The entry leaves the list before optimization is awaited, so it is already gone
            // while the command runs.
            Owner.ProblemMedia.Remove(this);
            // The command takes this single record as its Records.
            var param = new RecordCommandParameter { Records = Record.AsReadOnlyArrayOf<IMediaRecord>() };
            await Commands.OptimizeMedia.Execute(param);
        }

        public void TurnOffAutoOptimize()
        {
            AppSettings.MediaBarSettings.AutoOptimizeSlowDocs = false;
            // Every Slow entry in the owner's list is removed, not just this one, because the
            // setting now applies to all of them.
            Owner.ProblemMedia.RemoveAll(r => r.Problem == MediaProblem.Slow);
        }

        private static string GetMessage(MediaProblem problem)
        {
            // Any problem kind without its own message, for example a value added to MediaProblem
            // later, shows "Unable to load media".
            return problem switch
            {
                MediaProblem.NonVideoDeposition => "Non-video transcript",
                MediaProblem.Slow => "Needs Optimizing",
                MediaProblem.Missing => "File not found",
                _ => "Unable to load media"
            };
        }

        private CanvasViewModel Owner { get; }

        public bool HasPath
        {
            get => _hasPath;
            set => Notifier.SetProperty(ref _hasPath, value);
        }

        public string Message { get; }
        public MediaProblem Problem { get; }
        public bool IsMissing => Problem == MediaProblem.Missing;
        public bool IsSlow => Problem == MediaProblem.Slow;

        public string Path
        {
            get => _path;
            set => Notifier.SetProperty(ref _path, value);
        }

        public IMediaRecord Record
        {
            get => _record;
            set => Notifier.SetProperty(ref _record, value);
        }

        public string Label
        {
            get => _label;
            set => Notifier.SetProperty(ref _label, value);
        }
    }
}
