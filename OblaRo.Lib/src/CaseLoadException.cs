using System;

namespace OblaRo
{
    /// <summary>
    /// Represents an error that occurs when loading a case file.
    /// </summary>
    public class CaseLoadException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CaseLoadException"/> class
        /// with a specified error <paramref name="message"/>.
        /// </summary>
        /// <param name="message">
        /// The error message.
        /// </param>
        public CaseLoadException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaseLoadException"/> class
        /// with a specified error <paramref name="message"/> and a 
        /// reference to the <see cref="InnerException"/> that is the cause for this error.
        /// </summary>
        /// <param name="message">
        /// The error message.
        /// </param>
        /// <param name="innerException">
        /// The exception that is the cause of this error.
        /// </param>
        public CaseLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
