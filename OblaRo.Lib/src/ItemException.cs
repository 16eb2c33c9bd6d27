using System;

namespace OblaRo
{
    /// <summary>
    /// Represents an <see cref="Exception"/> that involves a specific item of type <see cref="T"/>.
    /// </summary>
    /// <typeparam name="T">
    /// The value type of the <seealso cref="Item"/>.
    /// </typeparam>
    public class ItemException<T> : ItemException
    {
        public ItemException(string message, T item) : base(message, item)
        {
        }

        /// <summary>
        /// Hides the base Item with a typed view; the cast cannot fail because the constructor only
        /// accepts a T.
        /// </summary>
        new public T Item => (T)base.Item;
    }

    /// <summary>
    /// Represents an <see cref="Exception"/> that involves a specific <see cref="Item"/>.
    /// </summary>
    public class ItemException : Exception
    {
        /// <summary>
        /// The item is kept as object so handlers can inspect it without knowing T.
        /// </summary>
        public ItemException(string message, object item) : base(message)
        {
            Item = item;
        }

        public object Item { get; }
    }
}
