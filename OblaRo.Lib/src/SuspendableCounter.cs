using OblaRo.Utils;
using System;

namespace OblaRo
{
    /// <summary>
    /// Represents an auto-incrementing counter that can be suspended to prevent incrementing.
    /// </summary>
    public sealed class SuspendableCounter
    {
        private readonly object _syncLock = new object();
        private int _count = 0;
        /// <summary>
        /// A count of suspensions rather than a flag, so nested Add/RemoveSuspension pairs stack
        /// and the counter resumes only when all are removed.
        /// </summary>
        private int _suspensions = 0;

        /// <summary>
        /// Attempts to increment the <see cref="Count"/>.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the <see cref="Count"/> was incremented;
        /// otherwise, <c>false</c> if the <see cref="IsSuspended"/>.
        /// </returns>
        public bool TryIncrement()
        {
            lock(_syncLock)
            {
                // Suspension only blocks increments; Decrement still works so holds taken before
                // the suspension can be released.
                if(_suspensions > 0)
                {
                    return false;
                }
                _count++;
                // Checked after the change, so an unbalanced call leaves the negative value in
                // place before Guard.Throw runs.
                ThrowIfCountOutOfRange(_count);
            }
            return true;
        }

        /// <summary>
        /// Attempts to increment the <see cref="Count"/>.
        /// </summary>
        /// <param name="held">
        /// The disposer used to decrement the counter.
        /// </param>
        /// <remarks>
        /// The provided <paramref name="held"/> disposer should be disposed in
        /// a <see langword="finally"/> block to release the hold.
        /// </remarks>
        /// <example>
        /// <code>
        /// if(counter.TryIncrement(out var held))
        /// {
        ///     try
        ///     {
        ///         /* do something while 'held' */
        ///     }
        ///     finally
        ///     {
        ///         held.Dispose();
        ///     }
        /// }
        /// </code>
        /// </example>
        /// <returns>
        /// <c>true</c> if the <see cref="Count"/> was incremented;
        /// otherwise, <c>false</c> if the <see cref="IsSuspended"/>.
        /// </returns>
        public bool TryIncrement(out IDisposable held)
        {
            // Increment and scope creation are not one atomic step, but the hold is only created
            // after a successful increment.
            if(!TryIncrement())
            {
                held = null;
                return false;
            }
            // Disposing the scope calls Decrement, releasing exactly the increment made here.
            held = new ResourceHoldingScope(Decrement);
            return true;
        }

        /// <summary>
        /// Decrements the <see cref="Count"/>.
        /// </summary>
        public void Decrement()
        {
            lock (_syncLock)
            {
                _count--;
                ThrowIfCountOutOfRange(_count);
            }
        }

        /// <summary>
        /// Adds a suspension on top of the count.
        /// </summary>
        public void AddSuspension()
        {
            lock (_syncLock)
            {
                _suspensions++;
                ThrowIfCountOutOfRange(_suspensions);
            }
        }

        /// <summary>
        /// Removes the added suspension, if there was one.
        /// </summary>
        public void RemoveSuspension()
        {
            lock (_syncLock)
            {
                // Each call must pair with an AddSuspension; an extra call drives the count below
                // zero and hits the range check.
                _suspensions--;
                ThrowIfCountOutOfRange(_suspensions);
            }
        }

        /// <summary>
        /// Used for both the count and the suspension count; only negative values fail, and the
        /// upper end is not checked.
        /// </summary>
        private void ThrowIfCountOutOfRange(int count)
        {
            if (count < 0)
            {
                Guard.Throw(new InvalidOperationException("The count is out of range."));
            }
        }

        /// <summary>
        /// Gets the current count.
        /// </summary>
        public int Count { get { lock(_syncLock) { return _count; } } }

        /// <summary>
        /// Gets a value indicating whether the count is currently suspended.
        /// </summary>
        public bool IsSuspended { get { lock(_syncLock) { return _suspensions > 0; } } }
    }
}
