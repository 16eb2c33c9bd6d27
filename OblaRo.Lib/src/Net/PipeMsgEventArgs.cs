using System;

namespace OblaRo.Net
{
    /// <summary>
    /// Pipe message event arguments.
    /// </summary>
    public class PipeMsgEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the request received from the pipe.
        /// </summary>
        public string Request { get; set; }

        /// <summary>
        /// Gets or sets a response that will be sent back through the pipe.
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// Constructs a <see cref="PipeMsgEventArgs" />.
        /// </summary>
        public PipeMsgEventArgs() { }
        
        /// <summary>
        /// Constructs a <see cref="PipeMsgEventArgs" />.
        /// </summary>
        /// <param name="request"></param>
        public PipeMsgEventArgs(string request)
        {
            // Response stays null until a handler assigns it, and that value is what goes back
            // through the pipe.
            Request = request;
        }
    }
}
