/*
 * A view on another execution status that maps its own 0..1 progress onto a sub-range of the
 * owner's progress, so nested work can report as if it had the whole bar. Title, message, errors,
 * results, cancellation and Progress subscriptions all go to the owner. Only AreExceptionsHandled
 * is stored on the scope itself.
 */
using ObservableBase = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
using System;
using System.Threading;

using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public class ExecutionStatusProgressScope : ObservableBase, IExecutionStatus
    {
        /// <summary>
        /// Handlers are attached to the owner, so they get the owner as sender and fire whenever
        /// the owner raises Progress, not only for updates made through this scope.
        /// </summary>
        public event EventHandler? Progress
        {
            add
            {
                Owner.Progress += value;
            }

            remove
            {
                Owner.Progress -= value;
            }
        }
        
        public ExecutionStatusProgressScope (IExecutionStatus owner, Range range)
        {
            Range = range;
            Owner = owner;
        }

        /// <summary>
        /// Maps scoped progress to total progress: for the range 0.2 to 0.6 (length 0.4), a scoped
        /// 0.5 becomes 0.5 × 0.4 + 0.2 = 0.4.
        /// </summary>
        private float GetTotalProgress (float scopedProgress) => (scopedProgress * Range.Length) + Range.Begin;
        /// <summary>
        /// The inverse mapping: with the same range, an owner at 0.5 reads here as (0.5 − 0.2) /
        /// 0.4 = 0.75.
        /// </summary>
        private float GetScopedProgress (float totalProgress) => (totalProgress - Range.Begin) / Range.Length;
        
        public IExecutionStatus Owner { get; }
        public Range Range { get; }
        
        public string Title
        {
            get => Owner.Title;
            set
            {
                // The change check runs before the write, since afterwards the owner already holds
                // the new value; the scope then raises its own PropertyChanged.
                var notify = PropertyHelper.IsChanging (Owner.Title, value);
                Owner.Title = value;
                if (notify)
                    OnPropertyChanged ();
            }
        }
        
        public string Message
        {
            get => Owner.Message;
            set
            {
                var notify = PropertyHelper.IsChanging (Owner.Message, value);
                Owner.Message = value;
                if (notify)
                    OnPropertyChanged ();
            }
        }

        public float PercentComplete
        {
            get => GetScopedProgress (Owner.PercentComplete);
            set
            {
                var v = GetTotalProgress (value);
                // Compares against the mapped total value, so the scope notifies only when the
                // owner's stored progress would change.
                var notify = PropertyHelper.IsChanging (Owner.PercentComplete, v);
                Owner.PercentComplete = v;
                if (notify)
                    OnPropertyChanged ();
            }
        }
        
        public bool HasProgress => Owner.HasProgress;
        public bool HasErrors => Owner.HasErrors;
        public bool HasResults => Owner.HasResults;
        public IIndexedList<WorkResult> Results => Owner.Results;
        public IIndexedList<Exception> Exceptions => Owner.Exceptions;
        public Exception? Exception => Owner.Exception;
        public bool AreExceptionsHandled { get; set; }
        public WorkResult? Result => Owner.Result;
        public CancellationToken CancellationToken => Owner.CancellationToken;
        public ExecutionHint ExecutionHint => Owner.ExecutionHint;
    }
}
