using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RuneChart.Core
{
    // Hands work over to the game's main thread. Valheim's object graph is not safe to
    // read from an HTTP thread while the game is running.
    internal sealed class MainThread
    {
        /// <summary>
        /// Five seconds is the default wait for the main thread.
        /// </summary>
        public MainThread() : this(TimeSpan.FromSeconds(5)) {}

        private readonly TimeSpan _timeout;
        private readonly ConcurrentQueue<Job> _queue = new ConcurrentQueue<Job>();

        public MainThread(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        private const int Pending = 0;
        private const int Claimed = 1;
        private const int Abandoned = 2;

        private sealed class Job
        {
            public Job(Action work) { Work = work; }
            public Action Work { get; }
            /// <summary>
            /// Moves from Pending to Claimed (Drain) or to Abandoned (Run) exactly once, through
            /// CompareExchange, so a job never runs after its caller gave up.
            /// </summary>
            public int State;
        }

        public int PendingCount { get { return _queue.Count; } }

        // Runs on an HTTP thread, blocks until the main thread has run it or the game
        // stops answering. A timeout means the game itself is stuck; failing fast beats
        // an HTTP connection pile-up.
        public T Run<T>(Func<T> work)
        {
            // Continuations run asynchronously, so SetResult on the main thread never runs the
            // waiting HTTP code inline on the game thread.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var job = new Job(() =>
            {
                // Exceptions from the work are carried back and rethrown on the HTTP thread by
                // GetResult, unwrapped.
                try { completion.SetResult(work()); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            _queue.Enqueue(job);
            // If Drain already claimed the job, the CAS fails and the caller waits on past the
            // timeout until the work finishes.
            if (Task.WaitAny(new Task[] { completion.Task }, _timeout) < 0 && Interlocked.CompareExchange(ref job.State, Abandoned, Pending) == Pending)
                throw new TimeoutException("The game did not answer in time.");
            return completion.Task.GetAwaiter().GetResult();
        }

        public void Drain()
        {
            // At most 64 jobs per call, which bounds how long one frame spends on web requests.
            // Abandoned jobs are dequeued and dropped.
            int budget = 64;
            while (budget-- > 0 && _queue.TryDequeue(out Job job))
            {
                if (Interlocked.CompareExchange(ref job.State, Claimed, Pending) == Pending)
                    job.Work();
            }
        }
    }
}
