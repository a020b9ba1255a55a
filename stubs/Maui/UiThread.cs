// Stand-in for the MAUI platform's UI thread: one thread with a work queue (SynchronizationContext) and dispatcher timers.
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Headless
{
    public sealed class UiThread : SynchronizationContext
    {
        static readonly AsyncLocal<bool> userInput = new AsyncLocal<bool>();
        readonly Queue<(SendOrPostCallback callback, object state, ExecutionContext context)> queue = new();
        readonly List<Timer> timers = new List<Timer>();
        readonly List<Exception> errors = new List<Exception>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread;
        ExecutionContext baseContext;
        volatile bool stopped;
        int userOperations;

        public UiThread()
        {
            // Alerts, modal pages and preferences left from an earlier instance are cleared here.
            // A real MAUI platform does nothing like this when its main thread starts.
            Alert.CloseAll();
            while (Page.Modal.ModalStack.Count > 0)
            {
                Page.Modal.PopModalAsync();
            }
            Storage.Preferences.Clear();
            Current = this;
            Dispatcher = new Dispatcher(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        public static new UiThread Current { get; private set; }

        internal Dispatcher Dispatcher { get; private set; }

        public bool IsCurrent => Thread.CurrentThread == thread;

        // Async void methods (event handlers) started by user input and still running.
        public int UserOperations => Volatile.Read(ref userOperations);

        internal static UiThread Require() => Current ?? throw new InvalidOperationException("No UI thread is running.");

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue((d, state, ExecutionContext.Capture()));
                Monitor.Pulse(queue);
            }
        }

        public override void OperationStarted()
        {
            if (userInput.Value)
            {
                Interlocked.Increment(ref userOperations);
            }
        }

        public override void OperationCompleted()
        {
            if (userInput.Value)
            {
                Interlocked.Decrement(ref userOperations);
            }
        }

        // Runs f on this thread; with asUserInput, the async work it starts is counted in UserOperations.
        public Task<T> Invoke<T>(Func<T> f, bool asUserInput = false)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                if (asUserInput)
                {
                    userInput.Value = true;
                }
                try
                {
                    tcs.SetResult(f());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);
            return tcs.Task;
        }

        // Exceptions that escaped the app's handlers since the last call.
        public IReadOnlyList<Exception> TakeErrors()
        {
            lock (errors)
            {
                var list = errors.ToArray();
                errors.Clear();
                return list;
            }
        }

        public void Dispose()
        {
            stopped = true;
            lock (queue)
            {
                Monitor.Pulse(queue);
            }
            if (!IsCurrent)
            {
                thread.Join(2000);
            }
            if (Current == this)
            {
                Current = null;
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            baseContext = ExecutionContext.Capture();
            while (!stopped)
            {
                (SendOrPostCallback callback, object state, ExecutionContext context) item = default;
                lock (queue)
                {
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                    else
                    {
                        Monitor.Wait(queue, (int)Math.Clamp(NextDue() - clock.ElapsedMilliseconds, 1, 50));
                    }
                }
                if (item.callback != null)
                {
                    Run(item.context ?? baseContext, item.callback, item.state);
                }
                RunDueTimers();
            }
        }

        void Run(ExecutionContext context, SendOrPostCallback callback, object state)
        {
            ExecutionContext.Run(context, s =>
            {
                // An exception thrown by posted work or by a timer's Tick is kept for TakeErrors
                // and the loop goes on. On a real MAUI platform, an unhandled exception on the UI
                // thread ends the app.
                try
                {
                    callback(s);
                }
                catch (Exception e)
                {
                    lock (errors)
                    {
                        errors.Add(e);
                    }
                }
            }, state);
        }

        long NextDue()
        {
            lock (timers)
            {
                return timers.Count == 0 ? long.MaxValue : timers.Min(t => t.Due);
            }
        }

        void RunDueTimers()
        {
            Timer[] due;
            lock (timers)
            {
                due = timers.Where(t => t.Due <= clock.ElapsedMilliseconds).ToArray();
            }
            foreach (var timer in due)
            {
                timer.Due = clock.ElapsedMilliseconds + (long)timer.Interval.TotalMilliseconds;
                if (!timer.IsRepeating)
                {
                    timer.Stop();
                }
                Run(baseContext, _ => timer.Fire(), null);
            }
        }

        internal sealed class Timer : IDispatcherTimer
        {
            readonly UiThread owner;

            public Timer(UiThread owner) => this.owner = owner;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning { get; private set; }
            internal long Due { get; set; }

            public event EventHandler Tick;

            public void Start()
            {
                lock (owner.timers)
                {
                    Due = owner.clock.ElapsedMilliseconds + (long)Interval.TotalMilliseconds;
                    if (!IsRunning)
                    {
                        owner.timers.Add(this);
                    }
                    IsRunning = true;
                }
            }

            public void Stop()
            {
                lock (owner.timers)
                {
                    owner.timers.Remove(this);
                    IsRunning = false;
                }
            }

            internal void Fire() => Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
