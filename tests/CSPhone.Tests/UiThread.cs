using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace CSPhone.Tests
{
    /// <summary>Stands for a program's UI thread (Outlook's, the tray's): runs what is sent or posted to it, one at a time, in order.</summary>
    internal sealed class UiThread : SynchronizationContext, IDisposable
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(20);
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        public UiThread()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (Action work in queue.GetConsumingEnumerable())
                {
                    try { work(); } catch (Exception e) { Console.WriteLine(e); }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            try { queue.Add(() => d(state)); } catch (InvalidOperationException) { }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread) d(state); else Run(() => d(state));
        }

        /// <summary>Runs the action on this thread and waits for it; its exception comes back here.</summary>
        public void Run(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Post(_ => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            Assert.True(done.Wait(wait), "Timed out on the UI thread");
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void Dispose()
        {
            queue.CompleteAdding();
        }
    }
}
