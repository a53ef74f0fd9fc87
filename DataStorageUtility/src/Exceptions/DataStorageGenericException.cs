/*
 * Defines three exception types over DataStorageException: one for general system errors, one for
 * model database failures and one for a corrupted model. Each class has the same four
 * constructors: message with inner exception, message only, no arguments, and the protected
 * serialization constructor. The message-only form forwards a null inner exception to the
 * two-argument form.
 */
using System;
using System.Data.SQLite;

namespace DataStorageUtility.Exceptions
{
    /// <summary>
    /// Generic system exception.
    /// </summary>
    public class DataStorageSystemException : DataStorageException
    {
        /// <summary>
        /// The two-argument form passes both values straight to DataStorageException; the
        /// message-only constructor below chains here with a null inner exception.
        /// </summary>
        public DataStorageSystemException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageSystemException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageSystemException()
            : base()
        {
        }
        /// <summary>
        /// Lets the runtime rebuild the exception from serialized data, for example when it crosses
        /// a remoting or application domain boundary.
        /// </summary>
        protected DataStorageSystemException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }   // Serialization ctor
    }

    /// <summary>
    /// Default application database specific exception.
    /// </summary>
    public class DataStorageModelDatabaseException : DataStorageException
    {
        /// <summary>
        /// ModelHistoryStorage raises this type with a database path, a version number or a short
        /// text as the message, and usually the SQLiteException as the inner exception.
        /// </summary>
        public DataStorageModelDatabaseException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageModelDatabaseException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageModelDatabaseException()
            : base()
        {
        }
        /// <summary>
        /// Serialization constructor, kept so the exception can be rebuilt from serialized data
        /// like the other two types.
        /// </summary>
        protected DataStorageModelDatabaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }   // Serialization ctor
    }

    /// <summary>
    /// Default model is corrupted exception. May occur during verify model.
    /// </summary>
    public class DataStorageModelCorruptedException : DataStorageException
    {
        public DataStorageModelCorruptedException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageModelCorruptedException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageModelCorruptedException()
            : base()
        {
        }
        /// <summary>
        /// Serialization constructor, kept so the exception can be rebuilt from serialized data
        /// like the other two types.
        /// </summary>
        protected DataStorageModelCorruptedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }   // Serialization ctor
    }
}
