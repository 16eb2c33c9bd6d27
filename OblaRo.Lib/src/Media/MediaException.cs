/*
 * Defines the exceptions for media errors: MediaException is the base, MissingMediaException
 * covers media that cannot be found, and InvalidMediaException covers invalid or corrupt media.
 */
using System;

namespace OblaRo.Media
{
    public class MissingMediaException : MediaException
    {
        /// <summary>
        /// The parameterless constructors pass a fixed default message to the message overload.
        /// </summary>
        public MissingMediaException() : this("The media could not be found.")
        { }
        
        public MissingMediaException(string message) :
            base(message)
        { }
        
        public MissingMediaException(string message, Exception innerException) :
            base(message, innerException)
        { }
    }
        
    public class InvalidMediaException : MediaException
    {
        public InvalidMediaException() : this("The media is invalid or possible corrupt.")
        { }
        
        public InvalidMediaException(string message) :
            base(message)
        { }
        
        public InvalidMediaException(string message, Exception innerException) :
            base(message, innerException)
        { }
    }
    
    public class MediaException : Exception
    {
        public MediaException() : this("An unknown media error occurred.")
        { }

        /// <summary>
        /// Wraps another exception under the generic message, so callers can catch MediaException
        /// and still reach the cause through InnerException.
        /// </summary>
        public MediaException(Exception innerException) : this("An unknown media error occurred.", innerException)
        { }

        public MediaException(string message) :
            base(message)
        { }
        
        public MediaException(string message, Exception innerException) :
            base(message, innerException)
        { }
    }
}
