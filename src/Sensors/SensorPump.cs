/*
 * Runs sensor polling on one dedicated background thread and publishes each result to subscribers.
 * The thread creates the SensorService, takes a first snapshot and completes Ready with both. It
 * then does a startup poll and deferred provider initialisation before settling into an interval
 * loop at lower priority. A failed poll still produces a snapshot through the shared freshness
 * tracker, so subscribers keep receiving updates. The loop waits on either cancellation or a
 * request signal, and that signal lets a computer-specs request be served on the pump thread
 * without waiting out the interval. Both events are raised on the pump thread, and Dispose cancels
 * the loop and waits a bounded time for the thread to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DesktopGauge.Interop;

namespace DesktopGauge.Sensors;

public sealed record SensorStartup(SensorService Service, SensorSnapshot FirstSnapshot);

public sealed class SensorPump : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _thread;
    private readonly AutoResetEvent _requestSignal = new(false);
    /// <summary>
    /// The order matters: index 0 is the cancellation handle, which the loop relies on when WaitAny
    /// returns 0 to mean stop.
    /// </summary>
    private readonly WaitHandle[] _waitHandles;
    /// <summary>
    /// Asynchronous continuations keep code awaiting Ready from running inline on the pump thread
    /// when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<SensorStartup> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly OneShotWorkRequest<IReadOnlyList<ComputerSpecItem>> _computerSpecsRequest = new();
    /// <summary>
    /// Written by callers on other threads and read by the pump before each wait, so an interval
    /// change takes effect on the next wait.
    /// </summary>
    private volatile int _intervalMs;
    private volatile bool _disposed;

    public event Action<SensorSnapshot>? SnapshotReady;
    public event Action<IReadOnlyList<MetricDescriptor>>? DescriptorsChanged;

    public Task<SensorStartup> Ready => _ready.Task;
    /// <summary>
    /// The callback sets the request signal so a sleeping loop wakes early. The request is
    /// completed later by TryCompleteComputerSpecs on the pump thread.
    /// </summary>
    public Task<IReadOnlyList<ComputerSpecItem>> LoadComputerSpecsAsync()
        => _computerSpecsRequest.Request(_disposed, () => _requestSignal.Set());

    public int IntervalMs
    {
        get => _intervalMs;
        // Out-of-range values are clamped rather than rejected: 100 becomes 250 and 60000 becomes
        // 10000.
        set => _intervalMs = Math.Clamp(value, 250, 10000);
    }

    public SensorPump(int intervalMs)
    {
        _intervalMs = Math.Clamp(intervalMs, 250, 10000);
        _waitHandles = [_cts.Token.WaitHandle, _requestSignal];
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "desktop-gauge-sensors",
            Priority = ThreadPriority.Normal,
        };
        _thread.Start();
    }

    private void Run()
    {
        SensorService service;
        // A single tracker is shared by the first poll and every later poll, so successes and
        // failures are recorded in one sequence.
        var freshness = new SensorSnapshotFreshnessTracker(3);
        try
        {
            service = new SensorService();
            service.DescriptorsChanged += OnDescriptorsChanged;
            SensorSnapshot firstSnapshot;
            try
            {
                firstSnapshot = freshness.RecordSuccess(service.Poll(true));
            }
            catch (Exception ex)
            {
                // A failing first poll still completes Ready, using the service's current metrics
                // and a reason naming the exception type.
                firstSnapshot = freshness.RecordFailure(service.Metrics, DateTimeOffset.UtcNow, PollFailureReason(ex));
            }
            _ready.TrySetResult(new SensorStartup(service, firstSnapshot));
        }
        catch (Exception ex)
        {
            // Fail loudly to the caller; don't leave startup awaiting forever.
            _ready.TrySetException(ex);
            // With no service there is nothing to capture specs from, so any pending specs request
            // fails with the same exception.
            _computerSpecsRequest.TrySetException(ex);
            return;
        }

        using (service)
        {
            var pollCount = 1;
            // WaitOne returns true when cancellation is signalled, so deferred initialisation is
            // skipped entirely if the pump is stopped during the first interval.
            if (!_cts.IsCancellationRequested && !_cts.Token.WaitHandle.WaitOne(_intervalMs))
            {
                PollOnce(service, freshness, false);
                try
                {
                    // Deferred initialisation gets the token and a poll callback, which lets it
                    // publish fresh snapshots while it runs.
                    service.InitialiseDeferred(_cts.Token, () => PollOnce(service, freshness, false));
                }
                catch
                {
                    // A provider that cannot initialise remains unavailable;
                    // the already-published snapshot keeps working.
                }
            }
            _thread.Priority = ThreadPriority.BelowNormal;
            while (!_cts.IsCancellationRequested)
            {
                TryCompleteComputerSpecs(service);
                var sw = Stopwatch.StartNew();
                PollOnce(service, freshness, true);
                // The counter starts at 1 and rises by one per loop pass, so it equals 5 only
                // once, on the fourth pass. That runs a single compacting collection and
                // working-set trim after startup.
                if (++pollCount == 5)
                {
                    GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                    NativeMethods.TrimWorkingSet();
                }

                // Poll time is subtracted from the interval, with a 50 ms floor. With a 1000 ms
                // interval, a 300 ms poll waits 700 ms, while a poll of 980 ms or longer waits 50
                // ms.
                var remaining = Math.Max(50, _intervalMs - (int)sw.ElapsedMilliseconds);
                // A return of 1 means the request signal fired, so the loop runs again at once,
                // serving the specs request and polling early. A timeout simply starts the next
                // poll.
                if (WaitHandle.WaitAny(_waitHandles, remaining) == 0)
                {
                    break;
                }
            }
            // Unsubscribing happens before the using block disposes the service.
            service.DescriptorsChanged -= OnDescriptorsChanged;
        }
        // Reached after the loop exits, so a specs request still pending at shutdown is cancelled
        // rather than left waiting.
        _computerSpecsRequest.TryCancel();
    }

    private void TryCompleteComputerSpecs(SensorService service)
        => _computerSpecsRequest.TryComplete(service.CaptureComputerSpecs);

    private void PollOnce(SensorService service, SensorSnapshotFreshnessTracker freshness, bool processHardwareChanges)
    {
        SensorSnapshot snapshot;
        try
        {
            // Startup polls pass false and the steady loop passes true, so hardware changes are
            // processed only once the loop is running.
            snapshot = freshness.RecordSuccess(service.Poll(processHardwareChanges));
        }
        catch (Exception ex)
        {
            snapshot = freshness.RecordFailure(service.Metrics, DateTimeOffset.UtcNow, PollFailureReason(ex));
        }

        try { SnapshotReady?.Invoke(snapshot); } catch { /* never kill the pump */ }
    }

    /// <summary>
    /// Only the exception's type name is kept; its message is not included in the reason.
    /// </summary>
    private static string PollFailureReason(Exception ex) => $"poll threw {ex.GetType().Name}";

    private void OnDescriptorsChanged(IReadOnlyList<MetricDescriptor> descriptors)
    {
        // The service raises this on the pump thread; forward as-is. Swallow
        // exceptions — a handler bug must never kill the pump.
        try { DescriptorsChanged?.Invoke(descriptors); } catch { /* never kill the pump */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before cancelling, so a specs request made after Dispose sees it through
        // LoadComputerSpecsAsync.
        _disposed = true;
        _cts.Cancel();
        // Wait for the pump thread to leave the current read before releasing
        // its handles. If one read outlives the bounded shutdown, leave them
        // for the dying process to clean up instead of disposing them under
        // a thread that may still use them.
        if (_thread.Join(TimeSpan.FromSeconds(3)))
        {
            _requestSignal.Dispose();
            _cts.Dispose();
        }
    }
}
