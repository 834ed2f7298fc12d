using Avalonia.Threading;

namespace belmetro.avalonia.common.Threading;

/// <summary>
/// The way onto the UI thread for work that comes from a connection's threads: only the UI thread
/// may touch a control.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Queues the action on the UI thread and returns at once.
    /// </summary>
    public static void Post(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Asks something on the UI thread (a dialog) and blocks the calling thread until it is
    /// answered. Meant for a connection's thread that needs the user's word before it goes on;
    /// on the UI thread itself it would wait for itself, so it refuses.
    /// </summary>
    public static T AskAndWait<T>(Func<Task<T>> ask)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("AskAndWait blocks until the UI thread answers, so it cannot run on the UI thread.");
        }

        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                answer.TrySetResult(await ask());
            }
            catch (Exception e)
            {
                answer.TrySetException(e);
            }
        });
        return answer.Task.GetAwaiter().GetResult();
    }
}
