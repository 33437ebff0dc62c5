/*
 * Holds the pause as an unfinished TaskCompletionSource. Pause creates one if absent, so repeated
 * pauses share it. Resume detaches it under the lock, then completes it outside the lock, which
 * releases every waiter. WaitIfPausedAsync returns at once when not paused.
 */
namespace Zenveza.Sms.Core.Sending;

/// <summary>Кампанийг түр зогсоох/үргэлжлүүлэх унтраалга (<see cref="CampaignRunner"/>-аас хуваалцана).</summary>
public sealed class PauseController
{
    private readonly object _gate = new();
    private TaskCompletionSource? _resume;

    public bool IsPaused
    {
        get { lock (_gate) return _resume is not null; }
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Continuations run asynchronously so waiters do not resume inside the Resume call.
            _resume ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource? tcs;
        lock (_gate)
        {
            tcs = _resume;
            _resume = null;
        }
        tcs?.TrySetResult();
    }

    /// <summary>Паус байгаа бол үргэлжлүүлэх хүртэл хүлээнэ.</summary>
    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task? wait;
        lock (_gate) wait = _resume?.Task;
        return wait is null ? Task.CompletedTask : wait.WaitAsync(cancellationToken);
    }
}
