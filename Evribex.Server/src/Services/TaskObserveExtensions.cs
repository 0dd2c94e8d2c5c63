namespace Evribex.Server.Services;

internal static class TaskObserveExtensions
{
    /// <summary>Marks a fire-and-forget task's fault as observed, so it is not raised as unobserved.</summary>
    public static void Observe(this Task task) =>
        task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
}
