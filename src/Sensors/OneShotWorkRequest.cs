namespace DesktopGauge.Sensors;

/// <summary>
/// A request for work that another thread runs once. Callers who ask while a request is pending
/// share its task.
/// </summary>
internal sealed class OneShotWorkRequest<T>
{
    private readonly object _gate = new();
    private TaskCompletionSource<T>? _pending;

    /// <summary>Returns the pending task, after calling signal to wake the worker; a cancelled
    /// task at once when disposed.</summary>
    public Task<T> Request(bool disposed, Action signal)
    {
        if (disposed) return Task.FromCanceled<T>(new CancellationToken(canceled: true));
        Task<T> task;
        lock (_gate)
        {
            _pending ??= new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            task = _pending.Task;
        }
        signal();
        return task;
    }

    /// <summary>Runs work on the calling thread when a request is pending.</summary>
    public bool TryComplete(Func<T> work)
    {
        var pending = Take();
        if (pending is null) return false;
        try
        {
            pending.TrySetResult(work());
        }
        catch (Exception ex)
        {
            pending.TrySetException(ex);
        }
        return true;
    }

    public bool TrySetException(Exception exception) => Take()?.TrySetException(exception) ?? false;

    public bool TryCancel() => Take()?.TrySetCanceled() ?? false;

    private TaskCompletionSource<T>? Take()
    {
        lock (_gate)
        {
            var pending = _pending;
            _pending = null;
            return pending;
        }
    }
}
