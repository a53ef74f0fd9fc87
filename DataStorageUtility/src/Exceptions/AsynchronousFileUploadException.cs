/*
 * Exception for a failure in a chunked asynchronous file upload; each constructor only passes its
 * arguments on to DataStorageException, and the protected one restores an instance from serialized
 * data.
 */
using System;

namespace DataStorageUtility.Exceptions
{
    /// <summary>
    /// exception class for asynchronous CHUNKED file upload
    /// </summary>
    public class AsynchronousFileUploadException : DataStorageException
    {
        public AsynchronousFileUploadException() : base() { }
        public AsynchronousFileUploadException(String errMsg) : base(errMsg) { }
        public AsynchronousFileUploadException(String errMsg, Exception innerException) : base(errMsg, innerException) { }
        protected AsynchronousFileUploadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }   // Serialization ctor
    }
}
