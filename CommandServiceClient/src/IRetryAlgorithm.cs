/*
 * Declares one method that takes a delegate and its argument array and returns an object.
 */
using System;


namespace CommandServiceClient
{
    public interface IRetryAlgorithm
    {
        /// <summary>
        /// Because argList is passed by ref, an implementation can replace the caller's array.
        /// </summary>
        Object retryMethod(MulticastDelegate del, ref Object[] argList);
    }
}
