using System;

using CommandServiceClient.Exceptions;

namespace CommandServiceClient
{
    public class GeneralRetryAlgo : IRetryAlgorithm
    {

        #region private members

        /// <summary>
        /// A count of n allows n+1 attempts; for example 1 means one call plus one retry.
        /// </summary>
        private uint m_nRetryCount = 1;

        #endregion

        #region Constructors

        public GeneralRetryAlgo(uint nRetryCount)
        {
            m_nRetryCount = nRetryCount;
        }

        #endregion

        /// <summary>
        /// This method is to allow you to pass the method that you wish to retry via a generic delegate.
        /// </summary>
        /// <param name="del">The delegate method that you wish to retry.</param>
        /// <param name="argList">The arguments to pass to the delegate.</param>
        /// <returns>Whatever the called method returns.</returns>
        public virtual object retryMethod(MulticastDelegate del, ref object[] argList)
        {
            object retValue = null;

            int nRetryCount = 0;
            Exception exceptionFirstTime = null;
            while (nRetryCount <= m_nRetryCount)
            {
                try
                {
                    DateTime dateTimeBefore = DateTime.Now;
                    DataStorageClientUtils.LogMessage(string.Format("Time: {0}:{1:d3} Calling: {2}",
                        dateTimeBefore.ToString("M/d/yyyy HH:mm:ss"), dateTimeBefore.Millisecond, del.Method.ToString()));
                    // DynamicInvoke writes out and ref results back into argList, and wraps the
                    // callee's exception, so the handler below uses e.InnerException.
                    retValue = del.DynamicInvoke(argList);
                    DateTime dateTimeAfter = DateTime.Now;
                    DataStorageClientUtils.LogMessage(string.Format("Time: {0}:{1:d3} Returned from: {2}",
                        dateTimeAfter.ToString("M/d/yyyy HH:mm:ss"), dateTimeAfter.Millisecond, del.Method.ToString()));
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage("Retry Count: " + nRetryCount + " . Caught exception: ");
                    DataStorageDataClient.outputExceptionMessageToLogFile(e.InnerException);

                    if (nRetryCount == 0)
                    {
                        // If every attempt fails, the first attempt's exception is the one
                        // rethrown.
                        exceptionFirstTime = e.InnerException;
                    }

                    // To avoid timeout still pending in service side, need to close proxy explicitly.
                    // Commit signal can be missed. 
                    DataStorageDataClientImplementation.CloseProxy();
                    DataStorageLocalClientImplementation.CloseProxy();
                    // Failures in local-to-central communication are rethrown at once, without
                    // using up any retries.
                    if (!DataStorageExceptionHandlerUtility.IsLocalToCentralCommunicationException(e.InnerException))
                    {
                        nRetryCount++;

                        if (nRetryCount > m_nRetryCount)
                        {
                            throw exceptionFirstTime;
                        }
                    } 
                    else
                    {
                        throw e.InnerException;
                    }

                    continue;
                }


                // A successful call ends the loop; continue is reached only after a caught
                // failure.
                break;
            }

            return retValue;
        }

    }
}
