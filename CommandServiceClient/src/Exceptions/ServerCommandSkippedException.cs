using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Represents all skipped service data communication issues.
    /// </summary>
    public class ServerCommandSkippedException : System.Exception
    {
        #region Constructors
        /// <summary>
        /// <para>An explicit empty constructor, needed for serialization support.</para>
        /// </summary>
        public ServerCommandSkippedException() {}

         /// <summary>
        /// <para>An explicit constructor, needed for serialization support.</para>
        /// </summary>
        /// <param name="message">Message text.</param>
        public ServerCommandSkippedException(string message) : base(message) {}

        /// <summary>
        /// <para>An explicit constructor, needed for serialization support.</para>
        /// </summary>
        /// <param name="message">Message text.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public ServerCommandSkippedException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// <para>An explicit constructor, needed for serialization support.</para>
        /// <para>Initializes a new ServerCommandSkippedException class with serialized data and streaming context.</para>
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected ServerCommandSkippedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
        #endregion
    }
}
