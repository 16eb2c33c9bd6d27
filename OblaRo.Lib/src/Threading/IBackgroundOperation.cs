namespace OblaRo.Threading {
    /// <summary>
    /// Tokens come from CreateToken and are returned through DestroyToken. CancelAllTokens cancels
    /// every token, and ActiveTokenCount reports how many are active.
    /// </summary>
    public interface IBackgroundOperation : IObservableObject {
        IExecutionToken CreateToken(bool cancelPrior = false);
        void DestroyToken(IExecutionToken token);
        void CancelAllTokens();

        IWorkQueue WorkQueue { get; }
        int ActiveTokenCount { get; }
        string Name { get; }
        IDispatcher Dispatcher { get; }

        // These checks are within the token control flow, this flag is exposed here so its
        // easy to check for this condition after any UI operation that switches cases.
        bool IsActiveCaseRequired { get; set; }
    }
}
