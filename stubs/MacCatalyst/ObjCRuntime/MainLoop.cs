/*
 * Stand-in for the macOS main run loop: one thread runs every posted piece of work in order. It is
 * the thread's SynchronizationContext, so awaits come back to it, and it gives MAUI a dispatcher
 * whose timers tick on it. An exception that escapes a piece of work is written to standard error
 * and kept in Errors, and the loop goes on.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace ObjCRuntime;

public sealed class MainLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    private readonly ConcurrentQueue<Exception> errors = new();
    private readonly Thread thread;
    private int running;
    private long lastActivity = Environment.TickCount64;

    public MainLoop()
    {
        thread = new Thread(Run) { Name = "Main loop", IsBackground = true };
        Dispatcher = new LoopDispatcher(this);
        thread.Start();
    }

    public IDispatcher Dispatcher { get; }

    public bool IsMainThread => Thread.CurrentThread == thread;

    public bool IsStopped => queue.IsAddingCompleted && queue.Count == 0 && Volatile.Read(ref running) == 0;

    public IReadOnlyCollection<Exception> Errors => errors;

    public override void Post(SendOrPostCallback d, object? state) => TryPost(d, state);

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>
    /// Runs the function on the loop and waits for it; an exception is rethrown to the caller.
    /// </summary>
    public T Invoke<T>(Func<T> function)
    {
        if (IsMainThread)
            return function();

        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var posted = TryPost(_ =>
        {
            try { completion.SetResult(function()); }
            catch (Exception exception) { completion.SetException(exception); }
        }, null);
        if (!posted)
            throw new InvalidOperationException("The main loop has stopped.");
        return completion.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    /// <summary>
    /// Waits until no work has run for the quiet time, or the loop stopped, or the limit passed.
    /// </summary>
    public void WaitForIdle(TimeSpan quiet, TimeSpan limit)
    {
        var end = Environment.TickCount64 + (long)limit.TotalMilliseconds;
        while (!IsStopped && Environment.TickCount64 < end)
        {
            var idle = queue.Count == 0 && Volatile.Read(ref running) == 0
                && Environment.TickCount64 - Interlocked.Read(ref lastActivity) >= quiet.TotalMilliseconds;
            if (idle)
                return;
            Thread.Sleep(10);
        }
    }

    public void Stop() => queue.CompleteAdding();

    public void WaitForStop() => thread.Join();

    /// <summary>
    /// Work posted after the loop stopped is dropped, as after an app exits.
    /// </summary>
    private bool TryPost(SendOrPostCallback d, object? state)
    {
        try
        {
            queue.Add((d, state));
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            Volatile.Write(ref running, 1);
            try
            {
                callback(state);
            }
            catch (Exception exception)
            {
                errors.Enqueue(exception);
                Console.Error.WriteLine("Unhandled exception on the main loop: " + exception);
            }
            finally
            {
                Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
                Volatile.Write(ref running, 0);
            }
        }
    }

    private sealed class LoopDispatcher(MainLoop loop) : IDispatcher
    {
        public bool IsDispatchRequired => !loop.IsMainThread;

        public bool Dispatch(Action action)
        {
            loop.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Timer? timer = null;
            timer = new Timer(_ =>
            {
                timer?.Dispose();
                Dispatch(action);
            }, null, delay, Timeout.InfiniteTimeSpan);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    }

    /// <summary>
    /// Ticks are posted to the loop; a tick that arrives after Stop is dropped.
    /// </summary>
    private sealed class LoopTimer(LoopDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning { get; private set; }

        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning)
                return;

            IsRunning = true;
            timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval,
                IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            IsRunning = false;
            timer?.Dispose();
            timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Answers with the dispatcher of the loop whose thread asks.
    /// </summary>
    internal sealed class Provider : IDispatcherProvider
    {
        public static MainLoop? Current { get; set; }

        public IDispatcher? GetForCurrentThread() =>
            Current is { IsMainThread: true } loop ? loop.Dispatcher : null;
    }
}
