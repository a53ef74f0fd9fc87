/*
 * Exception type with the standard message, inner-exception and serialization constructors, adding
 * no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    public class ServerNotSpecifiedException : System.Exception
    {
        public ServerNotSpecifiedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        {
        }
        public ServerNotSpecifiedException() { }
        public ServerNotSpecifiedException(string message) : base(message) { }
        protected ServerNotSpecifiedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
