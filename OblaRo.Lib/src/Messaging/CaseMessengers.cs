using OblaRo.Models;
using System.Threading;

namespace OblaRo.Messaging
{
    /// <summary>
    /// Used by shells and custom tabbed ads-on pages to receive current Case in
    /// a consistent timing with opening, opened, closing, closed and
    /// databaseBusy notifications to Case bearers.
    /// </summary>
    /// <remarks>
    /// Normally on OblaRo startup, any non-null, pinned Case will be opened
    /// before CaseViewModel is activated, so CaseOpenedMessage will be sent in
    /// response to the CaseViewModel activated notification.
    /// </remarks>
    public class CaseDatabaseBusyMessage : Message
    { }

    /// <summary>
    /// Used to notify that a Case is opening.
    /// </summary>
    public class CaseOpeningMessage : CaseMessage
    {
        /// <summary>
        /// The opening, opened and close-cancelled messages carry only the Case itself, with no
        /// extra state.
        /// </summary>
        public CaseOpeningMessage(CaseProperties value) : base(value)
        { }
    }

    /// <summary>
    /// Used to notify that a Case has opened.
    /// </summary>
    public class CaseOpenedMessage : CaseMessage
    {
        public CaseOpenedMessage(CaseProperties value) : base(value)
        { }
    }

    /// <summary>
    /// Used to notify that a Case has closed.
    /// </summary>
    public class CaseClosedMessage : CaseMessage
    {
        /// <summary>
        /// IsRefreshing lets recipients tell a close that is part of a refresh apart from a final
        /// close.
        /// </summary>
        public CaseClosedMessage(
            CaseProperties value,
            bool isRefreshing = false
        ) : base(value)
        { IsRefreshing = isRefreshing; }

        public bool IsRefreshing { get; }
    }

    /// <summary>
    /// Used to request OblaRo shell to shut down a Case.
    /// </summary>
    public class CaseCloseRequestedMessage : CaseMessage
    {
        /// <summary>
        /// Recipients share the same instance, so any one of them calling Deny is visible to the
        /// sender after delivery.
        /// </summary>
        public CaseCloseRequestedMessage(
            CaseProperties value,
            bool isRefreshing = false
        ) : base(value)
        { IsRefreshing = isRefreshing; }

        public bool IsRefreshing { get; }

        /// <summary>
        /// Public method allows recipients of this message to deny the shut-down.
        /// </summary>
        public void Deny() => IsDenied = true;

        /// <summary>
        /// The setter is private, so a denial cannot be undone once a recipient has made it.
        /// </summary>
        public bool IsDenied { get; private set; } = false;
    }

    /// <summary>
    /// Used to notify recipients that a close Case request has been made.
    /// </summary>
    public class CaseCloseRequestReceivedMessage : CaseMessage
    {
        /// <summary>
        /// The isRefreshed argument is accepted but not stored.
        /// </summary>
        public CaseCloseRequestReceivedMessage(
            CaseProperties value,
            bool isRefreshed = false
        ) : base(value)
        { }
    }

    /// <summary>
    /// Used to notify recipients that a close Case request was cancelled.
    /// </summary>
    public class CaseCloseCancelledMessage : CaseMessage
    {
        public CaseCloseCancelledMessage(CaseProperties value) : base(value)
        { }
    }

    /// <summary>
    /// Inherited base class for all Case related messages.
    /// </summary>
    public class CaseMessage : AsyncMessage
    {
        /// <summary>
        /// The token defaults to none, and no derived message here forwards one.
        /// </summary>
        public CaseMessage(
            CaseProperties value,
            CancellationToken token = default
        ) : base(token)
        { Case = value; }

        /// <summary>
        /// Gets the Case that was opening, opened, closing, closed or denied
        /// related to a request to close.
        /// </summary>
        public CaseProperties Case { get; }
    }
}
