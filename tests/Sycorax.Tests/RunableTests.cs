/*
 * Runable, the base of the background jobs: Run returns at once, and the wait and progress
 * dialogs, which poll IsRunning, must see the job end even when Exec throws or never starts.
 */
using System;
using System.Threading;
using Sycorax.Threads;
using Xunit;

namespace Sycorax.Tests
{
    public class RunableTests
    {
        /// <summary>
        /// Exec blocks until Release, so a test controls when the job ends, and then always throws;
        /// GetCancellationToken hands Runable the same source that Cancel sets, which is how a
        /// cancel made before Run reaches the base class.
        /// </summary>
        private class Job : Runable
        {
            private readonly CancellationTokenSource token = new CancellationTokenSource();
            private readonly ManualResetEventSlim release = new ManualResetEventSlim();

            public bool Executed { get; private set; }

            public void Release()
            {
                release.Set();
            }

            public override void Cancel()
            {
                token.Cancel();
            }

            protected override void Exec()
            {
                Executed = true;
                // Blocking here keeps the job running long enough to assert IsRunning right after
                // Run.
                release.Wait();
                throw new InvalidOperationException("association rejected");
            }

            protected override CancellationTokenSource GetCancellationToken()
            {
                return token;
            }
        }

        private static void WaitUntilStopped(IRunable job)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (job.IsRunning)
            {
                Assert.True(DateTime.Now < limit, "job did not stop");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Run_ReturnsAtOnceAndRecordsAFailureWhenExecThrows()
        {
            Job job = new Job();

            job.Run();
            // Run has returned while Exec is still blocked, so IsRunning must already be true.
            Assert.True(job.IsRunning);
            job.Release();
            WaitUntilStopped(job);

            Assert.Equal(RunResult.Fail, job.Result);
            Assert.IsType<InvalidOperationException>(job.Exception);
            // The thrown exception's message becomes the single error string.
            Assert.Equal(new[] { "association rejected" }, job.ErrorStrings);
        }

        [Fact]
        public void Run_AfterCancelNeverExecutesAndStops()
        {
            Job job = new Job();
            // Cancel precedes Run: Exec must never be entered, and the job ends Canceled without
            // any error.
            job.Cancel();

            job.Run();
            WaitUntilStopped(job);

            Assert.False(job.Executed);
            Assert.Equal(RunResult.Canceled, job.Result);
            Assert.False(job.HasError);
        }
    }
}
