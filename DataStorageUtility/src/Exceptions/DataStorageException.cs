/*
 * The abstract base of the library's storage exceptions. Both constructors that take a message end
 * in the two-argument one, which logs the exception as soon as it is built. The parameterless and
 * serialization constructors do no logging.
 */
using System;

namespace DataStorageUtility.Exceptions
{
    abstract public class DataStorageException : Exception
    {
        public DataStorageException(string errMsg)
            : this(errMsg, null)
        { }

        public DataStorageException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
            DataStorageUtils.LogMessage(this);
        }
        public DataStorageException() : base() { }

        protected DataStorageException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context) { }
    }
}
