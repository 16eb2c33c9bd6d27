/*
 * Represents one media problem for a record shown in an owning CanvasViewModel. It holds a fixed
 * message chosen from the problem kind, the record's label and an optional path, along with
 * actions that first remove entries from the owner's MediaProblems list and then carry out their
 * work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
    public class MediaProblemViewModel : ViewModelBase
    {
        public MediaProblemViewModel(IMediaRecord record, string path, MediaProblem problem,
            CanvasViewModel owner)
            : base(owner.ViewModelContext)
        {
            Owner = owner;
            Message = GetMessage(problem);
            // The label is read once here; assigning Record later does not refresh it.
            _label = record.GetLabel();
            _record = record;
            Problem = problem;
            // HasPath becomes true only when a path is given; a null path leaves both Path and
            // HasPath at their defaults.
            if (path != null)
            {
                _path = path;
                _hasPath = true;
            }
        }

        public async Task OptimizePdf()
        {
            // Removes this entry before the command runs, so the entry is gone even if
            // optimization fails.
            Owner.MediaProblems.Remove(this);
            // Wraps the single record in a read-only array for the optimize command.
            var param = new RecordCommandParameter {Records = Record.AsReadOnlyArrayOf()};
            await Commands.OptimizeMedia.Execute(param);
        }

        public void TurnOffAutoOptimize()
        {
            // Turns the app-wide setting off and then removes every Slow entry from the owner,
            // including this one.
            AppSettings.MediaBar.AutoOptimizeSlowDocs = false;
            Owner.MediaProblems.RemoveAll(r => r.Problem == MediaProblem.Slow);
        }

        private static string GetMessage(MediaProblem problem)
        {
            switch (problem)
            {
                case MediaProblem.NonVideoDeposition:
                    return "Unsynced transcript";
                case MediaProblem.Slow:
                    return "Needs Optimizing";
                case MediaProblem.Missing:
                    return "File not found";
                // Any other problem value, including ones added to the enum later, falls back to
                // this generic message.
                default:
                    return "Unable to load media";
            }
        }

        private CanvasViewModel Owner { get; }
        public bool HasPath
        {
            get { return _hasPath; }
            set { Notifier.SetProperty(ref _hasPath, value); }
        }
        public string Message { get; }

        public MediaProblem Problem { get; }
        public bool IsMissing => Problem == MediaProblem.Missing;
        public bool IsSlow => Problem == MediaProblem.Slow;

        private string _path;
        public string Path
        {
            get { return _path; }
            set { Notifier.SetProperty(ref _path, value); }
        }

        private IMediaRecord _record;
        public IMediaRecord Record
        {
            get { return _record; }
            set { Notifier.SetProperty(ref _record, value); }
        }

        private string _label;
        public string Label
        {
            get { return _label; }
            set { Notifier.SetProperty(ref _label, value); }
        }

        private bool _hasPath;
    }
}
