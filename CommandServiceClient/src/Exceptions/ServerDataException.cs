using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Represents all possible service data communication issues.
    /// </summary>
    public class ServerDataException : System.Exception
    {
        /// <summary>
        /// Constructs a data storage service exception with an error message and the exception that caused it.
        /// </summary>
        /// <param name="errMsg">A string denoting the error message.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public ServerDataException(string errMsg, System.Exception innerException) : base(errMsg, innerException) { }

        /// <summary>
        /// Explicit empty constructor, needed for serialization support.
        /// </summary>
        public ServerDataException()
        {
        }

        /// <summary>
        /// Explicit constructor with error message, needed for serialization support.
        /// </summary>
        public ServerDataException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Explicit constructor with serialization information and streaming context, needed for serialization support.
        /// </summary>
        protected ServerDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
