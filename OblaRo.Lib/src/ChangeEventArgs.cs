/*
 * Event arguments carrying a new and a previous value, with one form for reference types, one for
 * structs and a non-generic form over object. Each can be made cancelable only at construction,
 * and only then may IsCancelled be set. Equivalence looks at the two values alone.
 */
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo
{
    public class ChangeEventArgs<TItem> : EventArgs, IEquivalence
        where TItem : class
    {
        private bool _isCancelled;

        public ChangeEventArgs(TItem? value, TItem? previous, bool isCancelable = false)
        {
            Value = value;
            PreviousValue = previous;
            IsCancelable = isCancelable;
        }

        public bool IsEquivalent(object? other)
        {
            return IsEquivalent(other, Tolerance.DefaultOffset);
        }

        /// <summary>
        /// Compares Value and PreviousValue with the default equality comparer; tolerance and the
        /// cancel flags play no part. The type test accepts derived instances, so a non-generic
        /// ChangeEventArgs can match a ChangeEventArgs&lt;object&gt;.
        /// </summary>
        public virtual bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (other is not ChangeEventArgs<TItem> event2)
            {
                return false;
            }

            return EqualityComparer<TItem>.Default.Equals(Value, event2.Value) &&
                EqualityComparer<TItem>.Default.Equals(PreviousValue, event2.PreviousValue);
        }

        public TItem? PreviousValue { get; }

        public TItem? Value { get; }

        public bool IsCancelled
        {
            get => _isCancelled;
            set
            {
                // Each set first passes IsCancelable to Guard.IsTrue at error level, so setting it
                // on arguments built non-cancelable fails that check.
                Guard.IsTrue(IsCancelable, "isCancelable", null, LogLevel.Error);
                _isCancelled = value;
            }
        }

        public bool IsCancelable { get; }
    }

    public class ValueChangeEventArgs<TValue> : EventArgs, IEquivalence
        where TValue : struct
    {
        private bool _isCancelled;

        public ValueChangeEventArgs(TValue value, TValue previous, bool isCancelable = false)
        {
            Value = value;
            PreviousValue = previous;
            IsCancelable = isCancelable;
        }

        public bool IsEquivalent(object? other)
        {
            return IsEquivalent(other, Tolerance.DefaultOffset);
        }

        /// <summary>
        /// Same comparison as the reference-type form, applied to the struct values.
        /// </summary>
        public virtual bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (other is not ValueChangeEventArgs<TValue> event2)
            {
                return false;
            }

            return EqualityComparer<TValue>.Default.Equals(Value, event2.Value) &&
                EqualityComparer<TValue>.Default.Equals(PreviousValue, event2.PreviousValue);
        }

        public TValue PreviousValue { get; }

        public TValue Value { get; }

        public bool IsCancelled
        {
            get => _isCancelled;
            set
            {
                // Same cancel rule as the reference-type form.
                Guard.IsTrue(IsCancelable, "isCancelable", null, LogLevel.Error);
                _isCancelled = value;
            }
        }

        public bool IsCancelable { get; }
    }

    /// <summary>
    /// A change of a value of any reference type; Create makes the typed form.
    /// </summary>
    public class ChangeEventArgs : ChangeEventArgs<object>
    {
        public ChangeEventArgs(object? value, object? previous, bool isCancelable = false)
            : base(value, previous, isCancelable)
        {
        }

        /// <summary>
        /// Returns the generic ChangeEventArgs&lt;TItem&gt;, not this non-generic class, so the
        /// values keep their type.
        /// </summary>
        public static ChangeEventArgs<TItem> Create<TItem>(TItem? value, TItem? previous, bool isCancelable = false)
            where TItem : class
            => new(value, previous, isCancelable);
    }
}
