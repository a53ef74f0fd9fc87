/*
 * A DataStorageException for checksum metadata errors. Each constructor forwards to a base
 * constructor, so the two that take a message reach the base form that logs the exception while it
 * is built.
 */
using System;

namespace DataStorageUtility.Exceptions
{
    public class DataStorageChecksumMetadataException : DataStorageException
    {
        public DataStorageChecksumMetadataException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        { }
        public DataStorageChecksumMetadataException(string errMsg)
            : this(errMsg, null)
        { }
        public DataStorageChecksumMetadataException() : base() { }

        protected DataStorageChecksumMetadataException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context) { }
    }
}
