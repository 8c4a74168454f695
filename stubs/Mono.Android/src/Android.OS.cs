// Stand-in for Mono.Android's Android.OS: Bundle, and the main Looper with its Handler. The looper is
// the app's main-thread message queue: Handler.Post/PostDelayed and the main thread's
// SynchronizationContext (so `await` resumes on the main thread, as on Android) put work on it.
// Nothing runs it by itself: the host (the stand-in device, tests) pumps it with RunPending,
// RunUntilIdle or RunFor on the thread that called PrepareMainLooper.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public sealed class Looper
    {
        private sealed class Message
        {
            public long Due;
            public long Seq;
            public Action Action;
        }

        private static readonly Looper main = new Looper();

        private readonly object gate = new object();
        private readonly List<Message> queue = new List<Message>();
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private long seq;
        private Thread thread;

        private Looper()
        {
        }

        public static Looper MainLooper
        {
            get { return main; }
        }

        public Thread Thread
        {
            get { return thread; }
        }

        public static Looper MyLooper()
        {
            return main.IsCurrentThread ? main : null;
        }

        /// <summary>
        /// Makes the calling thread the app's main thread and installs its SynchronizationContext.
        /// </summary>
        public static void PrepareMainLooper()
        {
            main.thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(main));
        }

        public bool IsCurrentThread
        {
            get { return thread == Thread.CurrentThread; }
        }

        /// <summary>Milliseconds since the looper was created (Android's SystemClock.uptimeMillis).</summary>
        public long UptimeMillis
        {
            get { return clock.ElapsedMilliseconds; }
        }

        internal void Enqueue(Action action, long delayMillis)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            lock (gate)
            {
                var message = new Message { Due = UptimeMillis + Math.Max(0, delayMillis), Seq = seq++, Action = action };
                int i = queue.Count;
                while (i > 0 && (queue[i - 1].Due > message.Due))
                {
                    i--;
                }
                queue.Insert(i, message);
                Monitor.PulseAll(gate);
            }
        }

        private void EnsureThread()
        {
            if (thread == null)
            {
                PrepareMainLooper();
            }
            else if (thread != Thread.CurrentThread)
            {
                throw new InvalidOperationException("The main looper can only be pumped on the main thread.");
            }
        }

        private Action TakeDue()
        {
            lock (gate)
            {
                if (queue.Count > 0 && queue[0].Due <= UptimeMillis)
                {
                    var message = queue[0];
                    queue.RemoveAt(0);
                    return message.Action;
                }
                return null;
            }
        }

        /// <summary>Milliseconds until the next queued message is due (0 if due now), or -1 if none is queued.</summary>
        public long NextDueIn()
        {
            lock (gate)
            {
                return queue.Count == 0 ? -1 : Math.Max(0, queue[0].Due - UptimeMillis);
            }
        }

        /// <summary>Runs every message that is due, including those posted meanwhile. Returns how many ran.</summary>
        public int RunPending()
        {
            EnsureThread();
            int count = 0;
            Action action;
            while ((action = TakeDue()) != null)
            {
                action();
                count++;
            }
            return count;
        }

        /// <summary>
        /// Runs messages as they come due until nothing has been due for <paramref name="quiet"/>
        /// (background work that posts back keeps it running) or until <paramref name="timeout"/>.
        /// Returns true when it became idle.
        /// </summary>
        public bool RunUntilIdle(TimeSpan quiet, TimeSpan timeout)
        {
            EnsureThread();
            long deadline = UptimeMillis + (long)timeout.TotalMilliseconds;
            long lastActivity = UptimeMillis;
            while (true)
            {
                if (RunPending() > 0)
                {
                    lastActivity = UptimeMillis;
                }

                long now = UptimeMillis;
                if (now - lastActivity >= (long)quiet.TotalMilliseconds)
                {
                    return true;
                }
                if (now >= deadline)
                {
                    return false;
                }

                long wait = Math.Min(lastActivity + (long)quiet.TotalMilliseconds, deadline) - now;
                lock (gate)
                {
                    long next = NextDueIn();
                    if (next == 0)
                    {
                        continue;
                    }
                    if (next > 0)
                    {
                        wait = Math.Min(wait, next);
                    }
                    Monitor.Wait(gate, (int)Math.Max(1, wait));
                }
            }
        }

        /// <summary>Runs messages as they come due for the given time (the device waiting).</summary>
        public void RunFor(TimeSpan duration)
        {
            EnsureThread();
            long end = UptimeMillis + (long)duration.TotalMilliseconds;
            while (true)
            {
                RunPending();
                long now = UptimeMillis;
                if (now >= end)
                {
                    return;
                }
                lock (gate)
                {
                    long next = NextDueIn();
                    if (next == 0)
                    {
                        continue;
                    }
                    long wait = end - now;
                    if (next > 0)
                    {
                        wait = Math.Min(wait, next);
                    }
                    Monitor.Wait(gate, (int)Math.Max(1, wait));
                }
            }
        }
    }

    internal sealed class LooperSynchronizationContext : SynchronizationContext
    {
        private readonly Looper looper;

        public LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            looper.Enqueue(() => d(state), 0);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (looper.IsCurrentThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                looper.Enqueue(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, 0);
                done.Wait();
                if (error != null)
                {
                    throw error;
                }
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        public Handler() : this(Looper.MainLooper)
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public Looper Looper
        {
            get { return looper; }
        }

        public bool Post(Action action)
        {
            looper.Enqueue(action, 0);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Enqueue(action, delayMillis);
            return true;
        }
    }
}
