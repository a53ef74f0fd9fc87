/*
 * Feeds GeneralRetryAlgo delegates that fail in set ways and counts their calls in mCalls. The
 * count starts at zero in each test because xUnit builds a new instance for every test.
 */
using System;
using System.ServiceModel;
using CommandServiceClient;
using Xunit;

namespace DataStorage.Tests
{
    // GeneralRetryAlgo.
    public class RetryTests
    {
        private int mCalls;

        private string FailOnce(string text)
        {
            if (mCalls++ == 0)
                throw new TimeoutException("first");
            // On the second call mCalls is 2, so "ok" comes back as "ok2".
            return text + mCalls;
        }

        private string AlwaysFail(string text)
        {
            throw new InvalidOperationException("call " + ++mCalls);
        }

        private string CentralUnreachable(string text)
        {
            mCalls++;
            // A fault with this text ends the attempts after a single call.
            throw new FaultException("DataStorage.Local.CentralServerCommunicationFault: no central server");
        }

        /// <summary>
        /// The retry count is the number of extra attempts beyond the first, so 1 gives two calls
        /// and 2 gives three.
        /// </summary>
        private object Run(Func<string, string> call, uint retries)
        {
            object[] args = { "ok" };
            return new GeneralRetryAlgo(retries).retryMethod(call, ref args);
        }

        [Fact]
        public void AFailedCallIsRetried()
        {
            Assert.Equal("ok2", Run(FailOnce, 1));
            Assert.Equal(2, mCalls);
        }

        [Fact]
        public void WhenEveryAttemptFailsTheFirstFailureIsRethrown()
        {
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Run(AlwaysFail, 2));
            Assert.Equal("call 1", e.Message);
            Assert.Equal(3, mCalls);
        }

        [Fact]
        public void LocalToCentralFaultsAreRethrownWithoutRetry()
        {
            Assert.Throws<FaultException>(() => Run(CentralUnreachable, 3));
            Assert.Equal(1, mCalls);
        }
    }
}
