using System;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;

namespace OblaRo.Graphics.Transitions
{
    /// <summary>
    /// Provides a basic time generic transition class
    /// </summary>
    public abstract class TimedTransition<TSelf> : Transition<TSelf>
        where TSelf : TimedTransition<TSelf>, new()
    {
        private TimeSpan _duration;

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Registered for the concrete type, so each derived transition stores its duration
            // under its own type.
            fields.ForType<TSelf>()
                .Add<TimeSpan>(nameof(Duration), r => r.Duration, (r, v) => r.Duration = v);
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public TimeSpan Duration
        {
            get => _duration;
            private set => _duration = value;
        }
    }
}
