/*
 * Declares two exception types with no members of their own; each constructor forwards a message,
 * an inner exception or serialized state to System.Exception, so code can tell these failures
 * apart only by their type.
 */
using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    public class ServerModelLockBusyException : Exception
    {
        public ServerModelLockBusyException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerModelLockBusyException()
        {
        }

        public ServerModelLockBusyException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Used when the exception is deserialized; the base constructor restores the message,
        /// inner exception and other state from SerializationInfo.
        /// </summary>
        protected ServerModelLockBusyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }

    public class ServerCommunicationException : Exception
    {
        public ServerCommunicationException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerCommunicationException()
        {
        }

        public ServerCommunicationException(string message)
            : base(message)
        {
        }

        protected ServerCommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

}
