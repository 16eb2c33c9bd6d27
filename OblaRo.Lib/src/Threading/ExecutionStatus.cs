/*
 * Tracks the progress, title, message, errors, results and cancellation of one piece of work, and
 * raises Progress and property-change notifications as these change. A status can be built on a
 * source status. It then forwards reads and writes of title, message, percent complete, errors and
 * results to that source, and keeps only its own cancellation token, which is linked to the
 * source's. Percent complete is clamped to 0..1, and small changes are stored without notifying.
 * None supplies a status that reports nothing and ignores writes to title, message and progress.
 */
using ObservableBase = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public class ExecutionStatus : ObservableBase, IExecutionStatus
    {
        /// <summary>
        /// Minimum move from the last announced value before a percent change is announced; 0.005
        /// is half a percentage point.
        /// </summary>
        private const float PercentCompleteChangeNotifyThreshold = 0.005f;

        public static IExecutionStatus None { get; } = new EmptyExecutionStatus ();

        public event EventHandler? Progress;
        
        /// <summary>
        /// Created only when cancellation support is requested; it is what makes Cancel and
        /// CanCancel work.
        /// </summary>
        private readonly CancellationTokenSource? _cts;
        /// <summary>
        /// Lazy so that a status with no errors or results never allocates the lists; Exception and
        /// Result test IsValueCreated to return null without creating them.
        /// </summary>
        private readonly Lazy<IndexedList<Exception>> _errors;
        private readonly Lazy<IndexedList<WorkResult>> _resultInfo;
        private float _percentComplete;
        private float _lastPercentCompleteNotify;
        private string _message;
        private string _title;

        public ExecutionStatus (params CancellationToken[] linkedTokens)
            :this (null, false, ExecutionHint.None, linkedTokens)
        {}

        public ExecutionStatus (ExecutionHint hint, params CancellationToken[] linkedTokens)
            :this (null, false, hint, linkedTokens)
        {}

        public ExecutionStatus (bool enableCancellationSupport, ExecutionHint hint, params CancellationToken[] linkedTokens)
            :this (null, enableCancellationSupport, hint, linkedTokens)
        {}

        public ExecutionStatus (IExecutionStatus? source, ExecutionHint hint, params CancellationToken[] additionalLinkedTokens)
            :this (source, false, hint, additionalLinkedTokens)
        {}

        public ExecutionStatus (IExecutionStatus? source, params CancellationToken[] additionalLinkedTokens)
            :this (source, false, ExecutionHint.None, additionalLinkedTokens)
        {}

        /// <summary>
        /// Tokens are gathered in this order: the own source's token, then the source status's
        /// token, then the additional ones. With none, the status uses CancellationToken.None. With
        /// exactly one, that token is used directly. With two or more, a linked source is created,
        /// so cancelling any one of them cancels this status.
        /// </summary>
        public ExecutionStatus (IExecutionStatus? source, bool enableCancellationSupport, ExecutionHint hint, params CancellationToken[] additionalLinkedTokens)
        {
            var list = additionalLinkedTokens.ToList ();
            if (source != null)
                list.Insert (0, source.CancellationToken);

            if (enableCancellationSupport)
            {
                _cts = new CancellationTokenSource ();
                list.Insert (0, _cts.Token);
            }

            if (list.Count == 0)
                CancellationToken = CancellationToken.None;
            else if (list.Count == 1)
                CancellationToken = list[0];
            else
                CancellationToken = CancellationTokenSource.CreateLinkedTokenSource (list.ToArray ()).Token;

            _message = string.Empty;
            _title = string.Empty;
            ExecutionHint = hint;

            Source = source;
            _errors = new Lazy<IndexedList<Exception>> (() => new IndexedList<Exception> ());
            _resultInfo = new Lazy<IndexedList<WorkResult>> (() => new IndexedList<WorkResult> ());
        }

        /// <summary>
        /// Works only when constructed with cancellation support; a status that merely follows
        /// linked tokens cannot be cancelled here and throws instead.
        /// </summary>
        public virtual void Cancel ()
        {
            if (_cts == null)
                throw new InvalidOperationException ("Execution cannot be cancelled in this way.");

            _cts.Cancel ();
        }

        protected void OnProgress ()
            => Progress?.Invoke (this, EventArgs.Empty);

        public IExecutionStatus? Source { get; }

        public bool CanCancel => _cts != null;

        public string Title
        {
            // With a source, the source's title is returned and the local field is not used.
            get => Source?.Title ?? _title;
            set
            {
                if (Source != null)
                {
                    Source.Title = value;
                }
                else if (SetProperty (ref _title, value))
                {
                    OnProgress ();
                }
            }
        }

        public string Message
        {
            get => Source?.Message ?? _message;
            set
            {
                if (Source != null)
                {
                    Source.Message = value;
                }
                else if (SetProperty (ref _message, value))
                {
                    OnProgress ();
                }
            }
        }
        
        public float PercentComplete
        {
            // Clamped on read as well, because with a source the value comes from that source
            // rather than from the clamped local field.
            get => (Source?.PercentComplete ?? _percentComplete).Constrain (0, 1);
            set
            {
                // Clamped before forwarding, so a source never receives a value outside 0..1 from
                // here.
                value = value.Constrain (0, 1);

                if (Source != null)
                {
                    Source.PercentComplete = value;
                    return;
                }

                if (_percentComplete == value)
                    return;

                // The field is updated even when no notification follows, so the getter always
                // returns the latest value.
                _percentComplete = value;
                
                // Small moves are not announced, but 0 and 1 always are. Example: after announcing
                // 0.300, setting 0.303 is stored silently because the difference is 0.003, below
                // 0.005. Setting 0.306 next is announced and becomes the new reference point.
                if (value != 1.0f && value != 0.0f && Math.Abs (value - _lastPercentCompleteNotify) < PercentCompleteChangeNotifyThreshold)
                    return;

                _lastPercentCompleteNotify = value;
                OnProgress ();
                // HasProgress is derived from PercentComplete, so it is announced alongside it.
                OnPropertyChanged (nameof (HasProgress));
                OnPropertyChanged (nameof (PercentComplete));
            }
        }

        public bool IsCancellationRequested => CancellationToken.IsCancellationRequested;
        /// <summary>
        /// The 0.001 threshold means a value such as 0.0005 still counts as no progress.
        /// </summary>
        public bool HasProgress => PercentComplete > 0.001f;
        /// <summary>
        /// Without a source, reading Exceptions here creates the error list on first use.
        /// </summary>
        public bool HasErrors => Source?.HasErrors ?? Exceptions.Count > 0;
        public bool HasResults => Source?.HasResults ?? Results.Count > 0;

        public IIndexedList<Exception> Exceptions => Source?.Exceptions ?? _errors.Value;
        public IIndexedList<WorkResult> Results => Source?.Results ?? _resultInfo.Value;
        /// <summary>
        /// Combines the recorded exceptions into one through ToException, and stays null until the
        /// error list has been created.
        /// </summary>
        public Exception? Exception => Source?.Exception ?? (_errors.IsValueCreated ? Exceptions.ReadOnly.ToException() : null);
        public bool AreExceptionsHandled { get; set; }
        /// <summary>
        /// The first recorded result, or null when none has been recorded.
        /// </summary>
        public WorkResult? Result => Source?.Result ?? (_resultInfo.IsValueCreated ? Results.FirstOrDefault() : null);
        public CancellationToken CancellationToken { get; }
        public ExecutionHint ExecutionHint { get; }

        /// <summary>
        /// Every read of Exceptions or Results returns a new empty list, so anything added through
        /// it is not kept; Progress subscriptions are ignored.
        /// </summary>
        private class EmptyExecutionStatus : ObservableBase, IExecutionStatus
        {
            public event EventHandler? Progress
            {
                add { }
                remove { }
            }
            
            public CancellationToken CancellationToken => CancellationToken.None;
            public ExecutionHint ExecutionHint => OblaRo.Threading.ExecutionHint.None;
            public IIndexedList<Exception> Exceptions => new IndexedList<Exception> ();
            public IIndexedList<WorkResult> Results => new IndexedList<WorkResult> ();
        
            public Exception? Exception => null;
            public bool AreExceptionsHandled { get; set; }

            public WorkResult? Result => null;
            
            public string Title
            {
                get => string.Empty;
                set { }
            }
            
            public string Message
            {
                get => string.Empty;
                set { }
            }
            
            public float PercentComplete
            {
                get => 0;
                set { }
            }

            public bool HasErrors => false;
            public bool HasProgress => false;
            public bool HasResults => false;
        }
    }
}
