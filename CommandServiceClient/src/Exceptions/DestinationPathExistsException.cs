using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Represents a destination path that already exists.
    /// </summary>
    public class DestinationPathExistsException : System.Exception
    {
        /// <summary>
        /// Constructs a destination path exists in data storage tool service exception 
        /// with an error message and the exception that caused it.
        /// </summary>
        /// <param name="errMsg">A string denoting the error message.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public DestinationPathExistsException(string errMsg, System.Exception innerException) : base(errMsg, innerException) { }

        /// <summary>
        /// Explicit empty constructor, needed for serialization support.
        /// </summary>
        public DestinationPathExistsException()
        {
        }

        /// <summary>
        /// Explicit constructor with error message, needed for serialization support.
        /// </summary>
        public DestinationPathExistsException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Explicit constructor with serialization information and streaming context, needed for serialization support.
        /// </summary>
        protected DestinationPathExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
