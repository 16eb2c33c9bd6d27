namespace OblaRo.Messaging
{
    /// <summary>
    /// Message type for notifying that a value property had been changed.
    /// </summary>
    public class ChangedMessage<T> : Message
    {
        /// <summary>
        /// Both values are captured when the message is built, so the message still shows the
        /// values as they were at publish time if the property changes later.
        /// </summary>
        public ChangedMessage(T value, T previous)
        {
            Value = value;
            PreviousValue = previous;
        }

        /// <summary>
        /// Gets the current value of the property when publishing the message.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Gets the previous value of the property when publishing the message.
        /// </summary>
        public T PreviousValue { get; }
    }

    public class ChangeRequestedMessage<T> : ChangedMessage<T>
    {
        public ChangeRequestedMessage(T value, T previous) : base(value, previous)
        { }

        /// <summary>
        /// A denial is one-way, and the sender reads IsDenied after delivery to decide whether to
        /// apply the change.
        /// </summary>
        public void Deny() => IsDenied = true;

        public bool IsDenied { get; private set; } = false;
    }
}
