/*
 * Exception that carries an ExceptionType value alongside its message.
 */
using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    public class ServerAdminLockBusyException : System.Exception
    {
        public enum ExceptionType
        {
            AnyBusy,
            BusyOnModel
        }

        /// <summary>
        /// Only the (errMsg, eType) constructor sets this; every other constructor leaves the
        /// default AnyBusy, the enum's zero value.
        /// </summary>
        public ExceptionType ExType { get; set; }

        public ServerAdminLockBusyException(string errMsg, ExceptionType eType)
            : base(errMsg)
        {
            ExType = eType;
        }
        public ServerAdminLockBusyException() { }
        public ServerAdminLockBusyException(string message) : base(message) { }
        public ServerAdminLockBusyException(string message, System.Exception innerException) : base(message, innerException) { }
        protected ServerAdminLockBusyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
