using System;

namespace DataStorageUtility.Exceptions
{
    /// <summary>
    /// exception class for asynchronous CHUNKED file upload
    /// </summary>
    public class AsynchrousFileUploadException : DataStorageException
    {
        public AsynchrousFileUploadException() : base() { }
        public AsynchrousFileUploadException(String errMsg) : base(errMsg) { }
        public AsynchrousFileUploadException(String errMsg, Exception innerException) : base(errMsg, innerException) { }
        protected AsynchrousFileUploadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }   // Serialization ctor
    }
}
