// Stand-in for Android's main (UI) looper: one thread that runs posted work in order. The device
// (stubs/Device) runs it; the Forms platform stand-in dispatches BeginInvokeOnMainThread and timers to it,
// and async continuations started on it come back to it through its SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Stubs
{
    public static class UiThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static int threadId = -1;

        /// <summary>Called with every exception that a posted action throws.</summary>
        public static Action<Exception> UnhandledException = e => Console.Error.WriteLine(e);

        public static bool IsCurrent => Environment.CurrentManagedThreadId == threadId;

        public static void Post(Action action)
        {
            queue.Add(action);
        }

        /// <summary>Runs posted work on the calling thread until the token is cancelled.</summary>
        public static void Run(CancellationToken token)
        {
            threadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new Context());
            try
            {
                while (true)
                {
                    var action = queue.Take(token);
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        UnhandledException(e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>True when nothing is waiting to run.</summary>
        public static bool IsIdle => queue.Count == 0;

        class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsCurrent)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    UiThread.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
