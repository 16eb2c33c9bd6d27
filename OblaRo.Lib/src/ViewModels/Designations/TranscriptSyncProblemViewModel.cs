namespace OblaRo.ViewModels.Designations
{
    using Collections;

    /// <inheritdoc cref="ITranscriptSyncProblemViewModel" />
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptSyncProblemViewModel))]
    public class TranscriptSyncProblemViewModel : ViewModelBase, ITranscriptSyncProblemViewModel
    {
        /// <inheritdoc cref="TranscriptSyncProblemViewModel" />
        /// <param name="problem">
        /// The particular problem with the transcript lines.
        /// </param>
        /// <param name="message">
        /// The message. Pass <see langword="null" /> to use the default.
        /// </param>
        /// <param name="lines">
        /// The affected lines.
        /// </param>
        /// <param name="range">
        /// The page/line range of the problematic lines.
        /// </param>
        public TranscriptSyncProblemViewModel(TranscriptSyncProblem problem, string? message,
            IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange range,
            IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            // Rejects an empty list, so every instance has at least one affected line and Lines[0]
            // can be read without a count check. A null list is not checked here and fails on the
            // Count access.
            if (lines.Count == 0)
            {
                throw new ArgumentException("At least one line must be specified.", nameof(lines));
            }

            // Only null falls back to the default; an empty string is kept as the message.
            Message = message ?? GetMessage(problem);
            Problem = problem;
            Lines = lines;
            Range = range;
        }

        #region Properties

        /// <inheritdoc />
        public TranscriptSyncProblem Problem { get; }

        /// <inheritdoc />
        public IReadOnlyList<ITranscriptLineViewModel> Lines { get; }

        /// <inheritdoc />
        public PageLineRange Range { get; }

        /// <inheritdoc />
        public string Message { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Any problem value without its own case, including ones added to the enum later, gets
        /// "Unknown error" rather than throwing.
        /// </summary>
        private static string GetMessage(TranscriptSyncProblem problem)
        {
            return problem switch
            {
                TranscriptSyncProblem.TimecodeOutOfRange => "Invalid timecode.",
                TranscriptSyncProblem.SegmentOutOfRange => "Invalid media segment assignment.",
                _ => "Unknown error"
            };
        }

        #endregion
    }
}
