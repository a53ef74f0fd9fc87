using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// This exception indicates that the central model on the server is unavailable.
    /// </summary>
    public class ServerModelMissingException : System.Exception
    {
        /// <summary>
        /// Constructor that re-packages the exception from another exception type.
        /// </summary>
        /// <param name="errMsg">Error Message</param>
        /// <param name="innerException">The original exception</param>
        public ServerModelMissingException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        {
        }
        public ServerModelMissingException() { }
        public ServerModelMissingException(string message) : base(message) { }
        /// <summary>
        /// Serialization constructor so the exception can cross remoting and serialization
        /// boundaries.
        /// </summary>
        protected ServerModelMissingException(SerializationInfo info, StreamingContext context) : base (info, context) { }
    }

    /// <summary>
    /// Reports a problem with the server's admin lock database, such as it being missing or corrupted.
    /// </summary>
    public class ServerAdminLockDBException : System.Exception
    {
        /// <summary>
        /// Says what went wrong with the admin lock database. Constructors without this argument
        /// leave it at Unknown.
        /// </summary>
        public enum ExceptionType
        {
            Unknown,
            Missing,
            Corrupted,
            Contention
        }

        public ExceptionType ExType { get; set; }

        public ServerAdminLockDBException(string errMsg, ExceptionType eType)
            : base(errMsg)
        {
            ExType = eType;
        }
        public ServerAdminLockDBException() { }
        public ServerAdminLockDBException(string message) : base(message) { }
        public ServerAdminLockDBException(string message, System.Exception innerException) : base(message, innerException) { }
        protected ServerAdminLockDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
