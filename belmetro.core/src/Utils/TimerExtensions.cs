namespace belmetro.core.Utils;

public static class TimerExtensions
{
    /// <summary>
    /// <see cref="System.Threading.Timer.Change(int, int)"/> that is a no-op on a disposed timer;
    /// false then.
    /// </summary>
    public static bool TryChange(this System.Threading.Timer timer, int dueTime, int period)
    {
        try
        {
            return timer.Change(dueTime, period);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
