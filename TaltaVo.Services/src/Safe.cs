namespace TaltaVo.Services;

/// <summary>
/// Runs or observes work so that a failure is logged by its label to FileLog instead of taking
/// the caller (an event handler, a timer, a fire-and-forget task) down with it.
/// </summary>
public static class Safe
{
    /// <summary>Logs a failure. Cancellation is not a failure and is not logged.</summary>
    public static void Report(Exception ex, string label)
    {
        if (ex is OperationCanceledException) return;
        FileLog.Write($"{label}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
    }

    public static void Invoke(Action action, string label)
    {
        try { action(); }
        catch (Exception ex) { Report(ex, label); }
    }

    /// <summary>Observes a task nobody awaits, so its failure is logged rather than lost.</summary>
    public static void Fire(Task? task, string label)
    {
        task?.ContinueWith(t => Report(t.Exception!.GetBaseException(), label),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>Runs the work on the thread pool.</summary>
    public static void Run(Action action, string label) => Task.Run(() => Invoke(action, label));

    public static void Run(Func<Task> work, string label) => Task.Run(() => Guard(work, label));

    /// <summary>Awaits the work; a failure is logged and the returned task completes normally.</summary>
    public static async Task Guard(Func<Task> work, string label)
    {
        try { await work().ConfigureAwait(false); }
        catch (Exception ex) { Report(ex, label); }
    }

    /// <summary>A named thread whose body is guarded. The caller starts it.</summary>
    public static Thread Thread(Action body, string name, bool background) =>
        new(() => Invoke(body, name)) { Name = name, IsBackground = background };
}
